/*
 * Configures the model name on every module of an instrument. It connects to the instrument, asks
 * its interface controller for a list of module ids, and for each module reads its configuration.
 * It then replaces the "Device" entry with the requested model and writes every entry back to the
 * module. All progress and failures go to the caller's callback through one UpgradeInfo object,
 * which the helper methods change and return. The work runs on a thread-pool task, and the finally
 * block shuts down both connections.
 */
using PelteTor.Common;
using PelteTor.Logger;
using PelteTor.Modules;
using PelteTor.DataDef;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace PelteTor.Service.Utilities
{
    public class DBoardConfiger
    {
        private static DBoardConfiger _mself;
        ClientInterface _CBoard;
        DBoard _DBoard;
        /// <summary>
        /// Creates the shared instance on the first call and returns the same one after that, so
        /// every caller uses the same two connection fields.
        /// </summary>
        public static DBoardConfiger GetInstance()
        {
            if (_mself == null)
            {
                _mself = new DBoardConfiger();
            }
            return _mself;
        }

        public async Task SetModelAsync(string ip,int port,string model,Action<UpgradeInfo> callback)
        {
            // With no callback the method returns at once, without connecting or configuring
            // anything.
            if (callback == null)
            {
                return;
            }
            await Task.Run(() =>
            {
                UpgradeInfo info = new UpgradeInfo { Percent = 0, IsUpdating = true, Result = false };
                try
                {
                    _CBoard = new ClientInterface();
                    _CBoard.Init(ip,port, ThreadPriority.Normal);
                    // Checks the connection up to ten times, one second apart, so it gives up
                    // after about ten seconds.
                    for (int i=0;i<10;i++)
                    {
                        if (_CBoard.IsConnected())
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    if (!_CBoard.IsConnected())
                    {
                        callback(SetModelFailed(info, "连接仪器失败"));
                        return;
                    }
                    callback(SetModelMsg(info, "连接仪器成功", 5));
                    var rsp = _CBoard.SendData("C0..00XID", 2000);
                    if (string.IsNullOrEmpty(rsp))
                    {
                        callback(SetModelFailed(info, "连接接口控制器失败"));
                        return;
                    }
                    callback(SetModelMsg(info, "连接接口控制器成功", 10));
                    // The reply is split on single spaces, and the first token is dropped because
                    // it is not a module id. A reply with no spaces leaves an empty list, so no
                    // module is configured and success is still reported.
                    var boards = rsp.Split(' ').ToList();
                    boards.RemoveAt(0);
                    for (int i=0;i<boards.Count;i++)
                    {
                        var board = boards[i];
                        _DBoard = new DBoard();
                        // Each module gets an equal share of the 90 points after the first 10,
                        // using integer division. For example, with 3 modules, module index 1
                        // starts at 10 + 90*1/3 = 40.
                        callback(SetModelMsg(info, "开始读取" + board + "模块配置", 10+90* i/ boards.Count));
                        _DBoard.Init(new DBoardSysCfg()
                        {
                            ComId = board,
                            IP = ip,
                            Port = port,
                            Name = board + "模块",
                        });

                        // Waits a fixed two seconds and then checks the module connection only
                        // once.
                        Thread.Sleep(2000);
                        if (!_DBoard.IsConnected())
                        {

                            callback(SetModelFailed(info, "连接" + board + "模块失败"));
                            return;
                            
                        }
                        _DBoard.LoadConfigs();
                        // Polls for up to about ten seconds for the module to report that its
                        // configuration has finished loading.
                        for (int k=0;k<10;k++)
                        {
                            if (_DBoard.DStatus.ConfigLoadFinished)
                            {
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                        if (!_DBoard.DStatus.ConfigLoadFinished)
                        {
                            callback(SetModelFailed(info, "读取" + board + "模块配置失败"));
                            return;
                        }
                        foreach (var it in _DBoard.DStatus.Configs)
                        {
                            callback(SetModelMsg(info, $"{board}模块配置信息:{it.Key}={it.Value}"
                                , 10 + 90 * i / boards.Count));
                        }
                        callback(SetModelMsg(info, "开始配置" + board + "模块",
                            10 + 90 * i / boards.Count));
                        // Changes the loaded configuration in place, so the new model is written
                        // back together with every other loaded entry.
                        _DBoard.DStatus.Configs["Device"] = model;
                        // CalInit is sent before the CalText lines, so the whole config is
                        // rewritten starting from this command. A command left unanswered fails
                        // the job.
                        if (string.IsNullOrEmpty(_DBoard.SendData(board + "..00CalInit", 3000)))
                        {
                            callback(SetModelFailed(info, "初始化" + board + "模块配置失败"));
                            return;
                        }
                        int cnt = 0;
                        // Progress inside one module's write loop moves across its share of seg
                        // points. With 3 modules, seg is 30. With 6 entries and cnt at 2, it adds
                        // 2*30/6 = 10, so module 1 reports 50.
                        int seg = 90 / boards.Count;
                        foreach (var it in _DBoard.DStatus.Configs)
                        {
                            callback(SetModelMsg(info, $"{board}模块配置:{it.Key}={it.Value}"
                                , 10 + 90 * i / boards.Count + cnt*seg/(_DBoard.DStatus.Configs.Count)));
                            if (string.IsNullOrEmpty(_DBoard.SendData($"{board}..00CalText {it.Key}={it.Value}", 3000)))
                            {
                                callback(SetModelFailed(info, $"{board}模块配置{it.Key}失败"));
                                return;
                            }
                            cnt++;
                        }
                        callback(SetModelMsg(info, $"{board}模块配置完成"
                            , 10 + 90 * i / boards.Count));
                        // Shuts down this module's connection before the next module creates a new
                        // one.
                        _DBoard.DeInit();
                    }
                    callback(SetModelSuccess(info, "全部模块配置完成"));
                }
                catch (Exception e)
                {
                    // Any exception is logged and reported as a failure with its message, and the
                    // finally block still runs.
                    Log.Error(e);
                    callback(SetModelFailed(info, e.Message));
                }
                finally
                {
                    // Shuts down the controller link and whichever module connection was created
                    // last. This also runs after an early return.
                    if (_CBoard != null)
                    {
                        _CBoard.DeInit();
                    }
                    if (_DBoard != null)
                    {
                        _DBoard.DeInit();
                    }
                }
            });
             
        }
       

        /// <summary>
        /// Leaves Percent unchanged, so a failure is reported at the last progress value.
        /// </summary>
        private UpgradeInfo SetModelFailed(UpgradeInfo info,string msg)
        {
            info.Information = msg;
            info.IsUpdating = false;
            info.Result = false;
            return info;
        }
        /// <summary>
        /// Marks the shared info as finished and successful, at 100 percent.
        /// </summary>
        private UpgradeInfo SetModelSuccess(UpgradeInfo info, string msg)
        {
            info.Information = msg;
            info.Percent = 100;
            info.IsUpdating = false;
            info.Result = true;
            return info;
        }
        /// <summary>
        /// Changes only the message and percent, so IsUpdating stays true until success or failure
        /// sets it.
        /// </summary>
        private UpgradeInfo SetModelMsg(UpgradeInfo info,string msg,int percent)
        {
            info.Information = msg;
            info.Percent = percent;
            return info;
        }


    }   
}

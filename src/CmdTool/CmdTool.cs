/*
 * A singleton that loads command lists and a device list from XML files under the configured root
 * path. It lets a caller pick a list, and sends its messages through a socket client, either one
 * by one or as a background sequence. Init must run first: it hooks the client event, reads the
 * user settings and device table, builds the list-name table and loads the shortcuts. Setting
 * SelectedCmdFile reloads the current list. Connection results, received data and each sent line
 * pass through ShowMsg to MessageAdded and the log. Status holds state that the caller and the
 * auto-send thread both read and write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using PelteTor.Common;
using static PelteTor.Logger.Log;

namespace PelteTor.Service.CmdTool
{
    /// <summary>
    /// Each path is appended to mConfig.GetRootPath() by plain string concatenation, so each keeps
    /// its leading slash. The list folder must end with a slash, because list names plus ".xml" are
    /// appended to it directly.
    /// </summary>
    public class CmdToolUsrCfg
    {
        public string CmdListPath { get; set; } = "/../Tools/CmdTool/CmdLists/";
        public string DevListPath { get; set; } = "/../Tools/CmdTool/CmdLists/DeviceList.list";
        public string CmdShortCutPath { get; set; } = "/../Tools/CmdTool/ShortCut.xml";
    }
    /// <summary>
    /// Shared by the caller and the auto-send thread. Only the start check of IsAutoSending is done
    /// under a lock.
    /// </summary>
    public class CmdToolStatus
    {
        public int Port { get; set; }
        public int FaultCount { get; set; }
        public string IP { get; set; } = "";
        public string ComID { get; set; } = "";
        public bool IsAutoSending { get; set; }
        /// <summary>
        /// A public field, not a property. The auto-send loop reads it after each full pass and
        /// repeats the list while it is true and IsAutoSending stays set.
        /// </summary>
        public bool IsLoopSend = false;
        public int ProgressSending { get; set; }
    }
    /// <summary>
    /// 指令工具类，用于存储可执行指令内容
    /// </summary>
    public class CmdTool
    {
        /// <summary>
        /// Created on the first GetInstance call and kept for the life of the process.
        /// </summary>
        static CmdTool _mself = null;
        /// <summary>
        /// 指令工具用户参数设置
        /// </summary>
        CmdToolUsrCfg _usrCfg = null;
        /// <summary>
        /// 可执行指令表
        /// </summary>
        CmdList _cmdList = new CmdList();
        /// <summary>
        /// 设备表
        /// </summary>
        DeviceList _devList = new DeviceList();
        /// <summary>
        /// 快捷指令列表
        /// </summary>
        CmdList _cmdShortCuts = new CmdList();
        /// <summary>
        /// 指令列表名称表（显示在combobox的指令表名）
        /// </summary>
        List<string> _cmdFileList = new List<string>();
        /// <summary>
        /// 工具当前状态
        /// </summary>
        CmdToolStatus _status = new CmdToolStatus();
        /// <summary>
        /// 网络客户端
        /// </summary>
        CmdToolClient _client = new CmdToolClient();
        /// <summary>
        /// 自动发送运行标志的锁
        /// </summary>
        readonly object _autoSendLock = new object();
        /// <summary>
        /// 选择的指令列表名称
        /// </summary>
        string _selectedCmdFile = "";
        /// <summary>
        /// No code in this class changes it, so device names are always appended to the list-name
        /// table after the file names.
        /// </summary>
        bool _showDeviceList = true;
        /// <summary>
        /// Holds the most recent auto-send thread. Each StartAutoSend replaces it, and nothing here
        /// joins or aborts it.
        /// </summary>
        Thread _ThreadAutoSend;
        /// <summary>
        /// The setter reloads the command list on every assignment, even when the name is
        /// unchanged.
        /// </summary>
        public string SelectedCmdFile
        {
            get { return _selectedCmdFile; }
            set
            {
                _selectedCmdFile = value;
                SelectedCmdFileChanged();
            }
        }
        public List<string> CmdFiles { get { return _cmdFileList; } }
        public CmdList CmdShortCut { get { return _cmdShortCuts; } }
        /// <summary>
        /// 当前显示的命令列表
        /// </summary>
        public CmdList CurCmdList { get { return _cmdList; } }
        /// <summary>
        /// 工具当前状态
        /// </summary>
        public CmdToolStatus Status { get { return _status; } }
        /// <summary>
        /// 消息添加时，输送消息的代理
        /// </summary>
        public Action<string> MessageAdded;
        /// <summary>
        /// 取得单例
        /// </summary>
        public static CmdTool GetInstance()
        {
            if (_mself == null)
            {
                _mself = new CmdTool();
            }
            return _mself;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        public void Init()
        {
            try
            {
                // The handler is attached before any connect, so the first connection result
                // already reaches ShowMsg.
                _client.ClientEvent += ClientEvent;
                // The settings must be read first, since the device list and both refresh steps
                // build their paths from _usrCfg. If any step throws, the later steps are skipped
                // and the error is logged.
                _usrCfg = mConfig.ReadCfgFromXml<CmdToolUsrCfg>(true);
                _devList = mConfig.XmlRead<DeviceList>(mConfig.GetRootPath() + _usrCfg.DevListPath, true);
                // This runs after the device list is loaded, because the refresh appends device
                // names and may fall back to a device entry when loading the first selection.
                RefreshCmdFile();
                RefreshCmdShortCut();
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }
        /// <summary>
        /// Always returns true. The connect and disconnect texts use _status.IP and _status.Port,
        /// which Connect and SendCmd set before starting the client. Disconnect here means a
        /// connection attempt that did not succeed.
        /// </summary>
        bool ClientEvent(CmdToolClientCmdID cmdID, string arg)
        {
            switch (cmdID)
            {
                case CmdToolClientCmdID.Connect:
                    ShowMsg($"Connect to ({_status.IP}:{_status.Port}) successfully");
                    break;
                case CmdToolClientCmdID.Disconnect:
                    ShowMsg($"Connect to ({_status.IP}:{_status.Port}) failed");
                    break;
                case CmdToolClientCmdID.ReceiveData:
                    ShowMsg("[接收]" + arg);
                    break;
                default:
                    break;
            }
            return true;
        }
        /// <summary>
        /// 释放
        /// </summary>
        public void DeInit()
        {
            try
            {
                // Only detaches the handler. The client itself is not shut down here.
                _client.ClientEvent -= ClientEvent;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }
        public bool IsConnected()
        {
            return _client.IsConnected();
        }
        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public void Connect(string ip, int port)
        {
            try
            {
                // Stored before Init so the connection event can report this address.
                _status.IP = ip;
                _status.Port = port;
                ShowMsg($"Try to connect ({_status.IP}:{_status.Port})");
                _client.Init(ip, port, ThreadPriority.Normal);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 断开服务器连接
        /// </summary>
        public void DisConnect()
        {
            try
            {
                ShowMsg($"Disconnect ({_status.IP}:{_status.Port})");
                _client.DeInit();
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 发送指令对象
        /// </summary>
        /// <param name="item"></param>
        public void SendCmd(CmdItem item)
        {
            try
            {
                if (!_client.IsConnected()
                    || (_status.IP != item.IP) || (_status.Port != item.Port))
                {
                    _status.IP = item.IP;
                    _status.Port = item.Port;
                    _client.DeInit();
                    _client.Init(item.IP, item.Port, ThreadPriority.Normal);
                    Thread.Sleep(1000);
                }
                // Calls Send with the default comID, which resets Status.ComID to an empty string.
                Send(item.Mesg);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 发送指令
        /// </summary>
        public void Send(string msg, string comID = "")
        {
            try
            {
                // This overwrites the shared ComID. A Send during an automatic run therefore
                // changes the prefix that run applies to its later messages.
                _status.ComID = comID;
                ShowMsg("[发送]" + msg);
                // Sent with a wait time of 0, and any reply returned is discarded.
                _client.SendData(msg, 0);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 自动发送序列
        /// </summary>
        public void StartAutoSend(string comID = "")
        {
            // ComID and FaultCount are reset here, before the thread starts. The thread itself
            // decides whether a run is already active and returns at once if so.
            _status.ComID = comID;
            _status.FaultCount = 0;
            _ThreadAutoSend = new Thread(ThreadAutoSend) { Name = "CmdToolAutoSend" };
            // A background thread, so an unfinished sequence does not keep the process alive.
            _ThreadAutoSend.IsBackground = true;
            _ThreadAutoSend.Start();
        }
        public void StopAutoSend()
        {
            // Only clears the flag. The loop sees it before the next command, so a reply wait or
            // Interval sleep already in progress finishes first.
            _status.IsAutoSending = false;
        }
        /// <summary>
        /// 线程函数 自动发送序列
        /// </summary>
        private void ThreadAutoSend()
        {
            try
            {
                // Guards against a second concurrent run. The flag is checked and set under one
                // lock, so of two StartAutoSend calls close together only one runs.
                lock (_autoSendLock)
                {
                    if (_status.IsAutoSending) return;
                    _status.IsAutoSending = true;
                }
                _status.ProgressSending = 0;
                do
                {
                    // _cmdList is read afresh at every step. Selecting another list during a run
                    // switches the run to that list at the current index.
                    for (int i = 0; i < _cmdList.Cmds.Count; i++)
                    {
                        if (!_status.IsAutoSending) break;
                        string mesg = _cmdList.Cmds[i].Mesg;
                        if (!string.IsNullOrWhiteSpace(_status.ComID)
                            && (mesg.Length >= 2)
                            && (mesg[0] == 'D'))
                        {
                            // When a ComID is set, the first two characters of any message
                            // starting with 'D' are replaced by the ComID. Example: ComID "A3"
                            // turns "D1 RUN" into "A3 RUN". Only the text sent changes; the
                            // loaded list keeps its messages for later passes and later runs.
                            mesg = _status.ComID
                            + mesg.Substring(2, mesg.Length - 2);
                        }
                        // Uses integer percent. With 3 commands the progress goes 33, 66, 100. An
                        // empty list skips the loop, so the division by zero is never reached.
                        _status.ProgressSending = (i + 1) * 100 / _cmdList.Cmds.Count;
                        ShowMsg("[发送]" + mesg);
                        // Commands with WaitTime 0 are never counted as faults. Only an empty or
                        // null reply to a command that waited increments FaultCount.
                        var rsp = _client.SendData(mesg, _cmdList.Cmds[i].WaitTime);
                        if (string.IsNullOrEmpty(rsp) && _cmdList.Cmds[i].WaitTime > 0)
                            _status.FaultCount++;
                        // Interval is a pause in milliseconds after the command, applied only when
                        // positive.
                        if (_cmdList.Cmds[i].Interval > 0)
                            Thread.Sleep(_cmdList.Cmds[i].Interval);
                    }
                } while (_status.IsLoopSend && _status.IsAutoSending);
                //指令序列发送完毕
                _status.IsAutoSending = false;
                // Set to 100 even when the run was stopped partway.
                _status.ProgressSending = 100;
                ShowMsg("------自动发送结束--------");
            }
            catch (Exception ex)
            {
                // Clearing the flag here lets a later StartAutoSend run again after a failure.
                _status.IsAutoSending = false;
                Error(ex.Message + ex.InnerException + ex.StackTrace);
                ShowMsg("------自动发送异常结束:" + ex.Message);
            }
        }

        /// <summary>
        /// 消息添加时，输送消息的代理
        /// </summary>
        /// <param name="msg"></param>
        private void ShowMsg(string msg)
        {
            try
            {
                // The handler runs before logging. If it throws, the error is logged and rethrown
                // to the caller, whose own catch usually calls ShowMsg again.
                if (MessageAdded != null)
                {
                    MessageAdded(msg);
                }
                Info(msg);
            }
            catch (Exception ex)
            {
                Error(ex);
                throw;
            }
        }
        /// <summary>
        /// 刷新指令表文件
        /// </summary>
        void RefreshCmdFile()
        {
            try
            {
                // Only top-level .xml files are listed, named without their extension. If the
                // folder is missing, GetFiles throws before Clear, so the previous names stay.
                string[] cmds = Directory.GetFiles(mConfig.GetRootPath() + _usrCfg.CmdListPath, "*.xml");
                _cmdFileList.Clear();
                for (int i = 0; i < cmds.Length; i++)
                {
                    _cmdFileList.Add(Path.GetFileNameWithoutExtension(cmds[i]));
                }
                if (_showDeviceList)
                {
                    foreach (var item in _devList.Devices)
                    {
                        _cmdFileList.Add(item.Name);
                    }
                }
                // Assigning through the property loads the first entry's commands. With no entries
                // the current list is left as it was.
                if (_cmdFileList.Count > 0)
                    SelectedCmdFile = _cmdFileList[0];
            }
            catch (Exception ex)
            {
                Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 刷新指令快捷列表文件
        /// </summary>
        void RefreshCmdShortCut()
        {
            try
            {
                string filename = mConfig.GetRootPath() + _usrCfg.CmdShortCutPath;
                // If the read throws, the previous shortcut list is kept.
                _cmdShortCuts = mConfig.XmlRead<CmdList>(filename, true);
            }
            catch (Exception ex)
            {
                Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 选择的指令表发生改变时
        /// </summary>
        private void SelectedCmdFileChanged()
        {
            try
            {
                string filename = mConfig.GetRootPath() + _usrCfg.CmdListPath + SelectedCmdFile + ".xml";
                _cmdList = mConfig.XmlRead<CmdList>(filename, false);
                //如果没有读到指令
                if (_cmdList == null)
                {
                    _cmdList = new CmdList();
                    //看设备列表中有无，如果有，按照设备定义读出其中的指令列表（支持多列表）
                    var devitem = _devList.Devices.Find(a => a.Name == _selectedCmdFile);
                    if (devitem != null)
                    {
                        // For example, ListName "PowerA;PowerB;" yields two files. The trailing
                        // empty part is skipped, and the commands are concatenated in that order.
                        var files = devitem.ListName.Split(';');
                        foreach (var file in files)
                        {
                            if (string.IsNullOrWhiteSpace(file)) continue;
                            filename = mConfig.GetRootPath() + _usrCfg.CmdListPath + file + ".xml";
                            // If one file fails to load, the exception ends the loop, and the
                            // commands already added stay in _cmdList.
                            _cmdList.Cmds.AddRange(mConfig.XmlRead<CmdList>(filename, true).Cmds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// TCP Socket客户端
    /// </summary>
    class CmdToolClient : ClientInterface
    {
        /// <summary>
        /// 客户端通信事件
        /// </summary>
        public event Func<CmdToolClientCmdID, string, bool> ClientEvent;
        /// <summary>
        /// 设置终止符
        /// </summary>
        public void SetTerminalStr(string str)
        {
            // TerminalStr is the last separator ExtractCmd searches for.
            TerminalStr = str;
        }
        /// <summary>
        /// 开始尝试建立Socket连接
        /// </summary>
        protected override void ConnectBeginTrying()
        {
        }
        /// <summary>
        /// 完成尝试建立Socket连接
        /// </summary>
        protected override void ConnectTried()
        {
            // Raised once per connection attempt. bIsConnect selects Connect on success and
            // Disconnect otherwise.
            ClientEvent?.Invoke(bIsConnect ? CmdToolClientCmdID.Connect : CmdToolClientCmdID.Disconnect, "");
        }
        /// <summary>
        /// 周期发送函数
        /// </summary>
        protected override bool PeriodSend()
        {
            // Sends nothing. It only waits 500 ms and reports success.
            Thread.Sleep(500);
            return true;
        }
        /// <summary>
        /// 从发送信息中提取指令
        /// </summary>
        /// <param name="strSend">发送给服务器的信息</param>
        /// <returns>提取的指令</returns>
        public override string ExtractCmd(string strSend)
        {
            // Separators are tried in order: space, then newline, then TerminalStr. For example,
            // "D1 RUN" has its space at 2, below 4, so it gives "D1". "AB01XYZ RUN" has its space
            // at 7, so it gives "AB" plus "XYZ", which is "ABXYZ". An empty TerminalStr is found
            // at index 0, which also yields the first two characters.
            int pos = strSend.IndexOf(' ');
            if (pos < 0) pos = strSend.IndexOf('\n');
            if (pos < 0) pos = strSend.IndexOf(TerminalStr);
            if (pos < 0)
            {
                // Text with none of the separators is returned unchanged.
                return strSend;
            }
            else
            {
                // A message shorter than 5 characters, or whose separator comes before index 4,
                // keeps only its first two characters. A message of one character throws here.
                if (strSend.Length < 5 || pos < 4) return strSend.Substring(0, 2);
                else return strSend.Substring(0, 2) + strSend.Substring(4, pos - 4);
            }
        }
        /// <summary>
        /// 拆分接收的信息
        /// </summary>
        /// <param name="strRecv">接收信息</param>
        /// <returns>拆分后的信息</returns>
        public override string[] SplitRecv(string strRecv)
        {
            //字符串分离
            int pos = strRecv.IndexOf(' ');
            // Index 0 holds the text before the first space and index 1 the rest, minus its last
            // character. For example, "OK DONE;" gives "OK" and "DONE".
            string[] strResult = new string[2];
            if (pos < 0)
            {
                // With no space, the command is empty and the whole text, untrimmed, becomes the
                // parameter.
                strResult[0] = "";
                strResult[1] = strRecv;
                return strResult;
            }
            strResult[0] = strRecv.Substring(0, pos);
            strResult[1] = strRecv.Substring(pos + 1,
                strRecv.Length - pos - 2);
            return strResult;
        }
        /// <summary>
        /// 执行收到的通用命令
        /// </summary>
        /// <param name="strCmd">收到的命令</param>
        /// <param name="strParam">收到的命令参数</param>
        /// <returns></returns>
        protected override bool doCommon(string strCmd, string strParam)
        {
            // Each received command goes to ClientEvent before the base handling. CmdTool shows it
            // as "[接收]" followed by the command, a space and the parameter. The base result is
            // what gets returned.
            ClientEvent?.Invoke(CmdToolClientCmdID.ReceiveData, strCmd + " " + strParam);
            return base.doCommon(strCmd, strParam);
        }
    }
    /// <summary>
    /// 可执行的单条指令类
    /// </summary>
    public class CmdItem
    {
        /// <summary>
        /// Each field maps to an XML attribute. When an attribute is absent, the initializer values
        /// below stay in place.
        /// </summary>
        [XmlAttribute("Mesg")]
        public string Mesg;
        [XmlAttribute("Comment")]
        public string Comment;
        /// <summary>
        /// Passed to SendData as the reply wait during automatic sending. A value above zero makes
        /// an empty reply count as a fault.
        /// </summary>
        [XmlAttribute("WaitTime")]
        public int WaitTime;
        [XmlAttribute("Interval")]
        public int Interval;
        /// <summary>
        /// IP and Port are used only by SendCmd. Automatic sending ignores them and uses whatever
        /// connection is current.
        /// </summary>
        [XmlAttribute("IP")]
        public string IP = "192.168.0.250";
        [XmlAttribute("Port")]
        public int Port = 9001;
        /// <summary>
        /// Not read by any code in this class.
        /// </summary>
        [XmlAttribute("BackColor")]
        public string BackColor = "White";
    }
    /// <summary>
    /// 设备条目类
    /// </summary>
    public class DeviceItem
    {
        /// <summary>
        /// Name is appended to the list-name table and matched when that entry is selected.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name;
        [XmlAttribute("Comment")]
        public string Comment;
        /// <summary>
        /// WaitTime, Interval, IP and Port of a device are not read by any code in this class.
        /// </summary>
        [XmlAttribute("WaitTime")]
        public int WaitTime;
        [XmlAttribute("Interval")]
        public int Interval;
        [XmlAttribute("IP")]
        public string IP = "192.168.0.250";
        [XmlAttribute("Port")]
        public int Port = 9001;
        /// <summary>
        /// Semicolon-separated list file names without the .xml extension; empty parts are skipped.
        /// </summary>
        [XmlAttribute("ListName")]
        public string ListName = "";
    }
    /// <summary>
    /// 可执行指令表类
    /// </summary>
    public class CmdList
    {
        /// <summary>
        /// 指令表描述
        /// </summary>
        public string Info = "";
        /// <summary>
        /// 可执行指令
        /// </summary>
        public List<CmdItem> Cmds = new List<CmdItem>();
    }
    /// <summary>
    /// 设备列表类
    /// </summary>
    public class DeviceList
    {
        /// <summary>
        /// 设备表描述
        /// </summary>
        public string Info = "";
        /// <summary>
        /// 设备列表
        /// </summary>
        public List<DeviceItem> Devices = new List<DeviceItem>();
    }
    /// <summary>
    /// 指令工具客户端内部命令ID
    /// </summary>
    public enum CmdToolClientCmdID
    {
        /// <summary>
        /// ConnectTried raises Connect or Disconnect, and doCommon raises ReceiveData. CmdTool's
        /// handler ignores any other value.
        /// </summary>
        Connect = 0,
        Disconnect,
        ReceiveData
    }
}

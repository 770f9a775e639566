/*
 * A per-module connection built on ClientInterface. Init stores the module settings and starts the
 * background thread. LoadConfigs sends the read request without waiting, and the reply arrives on
 * the receive thread through doCommon, which fills DStatus. Callers poll ConfigLoadFinished to
 * learn when Configs is complete.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PelteTor.Common;

namespace PelteTor.Modules
{
    /// <summary>
    /// 模块的系统配置
    /// </summary>
    public class DBoardSysCfg
    {
        /// <summary>
        /// 模块通信地址，例如 D1
        /// </summary>
        public string ComId { get; set; } = "";
        public string IP { get; set; } = "";
        public int Port { get; set; }
        public string Name { get; set; } = "";
    }
    /// <summary>
    /// 模块当前状态
    /// </summary>
    public class DBoardStatus
    {
        /// <summary>
        /// 模块配置已读取完成
        /// </summary>
        public bool ConfigLoadFinished { get; set; }
        /// <summary>
        /// 模块配置 key=value
        /// </summary>
        public Dictionary<string, string> Configs { get; } = new Dictionary<string, string>();
    }
    /// <summary>
    /// 仪器的一个模块，与控制器使用同一IP和端口，按ComId寻址
    /// </summary>
    public class DBoard : ClientInterface
    {
        DBoardSysCfg _sysCfg = new DBoardSysCfg();
        public DBoardStatus DStatus { get; } = new DBoardStatus();

        public void Init(DBoardSysCfg cfg)
        {
            _sysCfg = cfg;
            Init(cfg.IP, cfg.Port, ThreadPriority.Normal);
        }
        /// <summary>
        /// 请求模块配置，应答到达后ConfigLoadFinished置位
        /// </summary>
        public void LoadConfigs()
        {
            DStatus.ConfigLoadFinished = false;
            DStatus.Configs.Clear();
            // A zero wait returns at once. When not connected, SendData drops the request without
            // any error, so ConfigLoadFinished stays false.
            SendData(_sysCfg.ComId + "..00CalRead", 0);
        }
        /// <summary>
        /// 处理 CalRead 的应答：key=value key=value ...
        /// </summary>
        protected override bool doCommon(string strCmd, string strParam)
        {
            // Any other command goes to the base class, which handles nothing and returns false.
            if (strCmd != _sysCfg.ComId + "..00CalRead")
            {
                return base.doCommon(strCmd, strParam);
            }
            // For example, "Device=NONE Range=100" stores Device→NONE and Range→100. Items with no
            // '=' or a leading '=' are skipped, a repeated key keeps its last value, and values
            // cannot contain spaces.
            foreach (string item in strParam.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int pos = item.IndexOf('=');
                if (pos > 0)
                {
                    DStatus.Configs[item.Substring(0, pos)] = item.Substring(pos + 1);
                }
            }
            // Set even when the parameter text is empty, so an empty reply counts as loaded with
            // no entries.
            DStatus.ConfigLoadFinished = true;
            return true;
        }
    }
}

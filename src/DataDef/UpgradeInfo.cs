/*
 * A plain progress holder with no logic; Information starts as "" rather than null.
 */
namespace PelteTor.DataDef
{
    /// <summary>
    /// 长时间操作（升级、配置）的进度信息
    /// </summary>
    public class UpgradeInfo
    {
        public int Percent { get; set; }
        public bool IsUpdating { get; set; }
        public bool Result { get; set; }
        public string Information { get; set; } = "";
    }
}

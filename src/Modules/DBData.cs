/*
 * Constants and plain record classes for the test database: table names, serial-number prefixes,
 * and one row class per table with no behaviour. String fields start as "" rather than null, and
 * ValidFlag starts as "T", so a new record carries that flag unless it is changed.
 */
namespace PelteTor.Modules
{
    /// <summary>
    /// 测试数据库的表名
    /// </summary>
    public static class DBData
    {
        public const string ModuleTable = "moduledata";
        public const string TestDataTable = "testdata";
        public const string TestSpecTable = "testspec";
    }
    /// <summary>
    /// 序列号定义
    /// </summary>
    public static class SEPC
    {
        /// <summary>
        /// Each member's value is an index into SNHeader, so a new member needs a string at the
        /// same position in that array.
        /// </summary>
        public enum SN_HEADER
        {
            Module = 0
        }
        /// <summary>
        /// 序列号头，按SN_HEADER索引
        /// </summary>
        public static readonly string[] SNHeader = { "UM" };
    }
    /// <summary>
    /// 模块表记录，字段顺序与表的列顺序一致
    /// </summary>
    public class DBModuleData
    {
        public int id;
        public string PN = "";
        public string SN = "";
        public string ArmSN = "";
        public string PCBSN = "";
        public string FWVersion = "";
        public int Type;
        public string Sensor1SN = "";
        public string Sensor2SN = "";
        public string Sensor3SN = "";
        public string Valve1SN = "";
        public string Valve2SN = "";
        public string Valve3SN = "";
        public string Oper = "";
        public string WorkStation = "";
        public string ValidFlag = "T";
        /// <summary>
        /// Kept as text rather than as a date type.
        /// </summary>
        public string DataCreated = "";
    }
    /// <summary>
    /// 测试数据表记录，字段顺序与表的列顺序一致
    /// </summary>
    public class DBTestData
    {
        public int id;
        public string ModuleSN = "";
        public int TestID;
        public int TestCodeID;
        public string PassFail = "";
        public string Result = "";
        public string FixtureName = "";
        public string ImportedDate = "";
        public string ValidFlag = "T";
        public string Comments = "";
    }
    /// <summary>
    /// 测试规格表记录，字段顺序与表的列顺序一致
    /// </summary>
    public class DBTestSpec
    {
        public int id;
        public string TestCode = "";
        public string Type = "";
        public string Units = "";
        public double Lower;
        public double Nominal;
        public double Upper;
        public string Description_CN = "";
        public string Description = "";
    }
}

using System;
using System.Data;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using PelteTor.Common;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Service.Tests
{
    /// <summary>
    /// On the MariaDB that tests/run.sh prepares: each test starts from empty tables.
    /// </summary>
    public class UniDBServiceTests
    {
        const string User = "tester";
        const string Password = "tester";
        /// <summary>
        /// GetInstance hands back a shared instance, so every test re-runs Init on the same object.
        /// </summary>
        readonly UniDBService _db = UniDBService.GetInstance();
        readonly DBBase _base = new DBBase();

        public UniDBServiceTests()
        {
            string err = "";
            Assert.True(_base.DBInit("testerdata", User, Password, "127.0.0.1", ref err), err);
            foreach (string table in new[] { DBData.ModuleTable, DBData.TestDataTable, DBData.TestSpecTable })
            {
                // The check is >= 0 rather than > 0 because deleting from a table that is already
                // empty affects zero rows.
                Assert.True(_base.ExecuteNonQuery(CommandType.Text, "delete from " + table, null) >= 0);
            }
            Assert.True(_db.Init("127.0.0.1", User, Password));
        }
        /// <summary>
        /// Adds a spec row (id 0: the next id) and gives its id.
        /// </summary>
        int AddSpec(string code, int id = 0)
        {
            // The constant columns (V, mV, 1.5, 2, 2.5 and the two descriptions) are the values
            // GetTestSpecItem_ReadsBySpecIdAndByCode_OrGivesId0 expects back.
            string sql = "insert into testspec values (@id, @code, 'V', 'mV', 1.5, 2, 2.5, '电压', 'Voltage')";
            Assert.Equal(1, _base.ExecuteNonQuery(CommandType.Text, sql,
                new[] { new MySqlParameter("@id", id), new MySqlParameter("@code", code) }));
            // The id is read back by code through the service, so a database-assigned id is
            // returned as well as an explicit one.
            return _db.GetTestSpecItem(code).id;
        }
        bool AddResult(string sn, int testId, int code, string result, string comments = "")
        {
            // PassFail "P" and FixtureName "F1" are fixed here and compared in
            // GetLastTestData_GivesTheNewestRowOfTheCode_OrNull.
            return _db.InsertTestData(new DBTestData
            {
                ModuleSN = sn, TestID = testId, TestCodeID = code, Result = result, Comments = comments,
                PassFail = "P", FixtureName = "F1"
            });
        }

        [Fact]
        public void Init_WithAWrongPassword_FailsAndWarns()
        {
            // The constructor has already initialised the singleton, so the failed Init below
            // happens on a connected instance.
            Assert.True(_db.HasInit());
            TextWriter stderr = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                Assert.False(_db.Init("127.0.0.1", User, "wrong"));
            }
            finally
            {
                // Restored in finally so a failing assert does not leave later tests writing
                // errors into the StringWriter.
                Console.SetError(stderr);
            }
            Assert.Contains("DB Warning:", captured.ToString());
        }

        [Fact]
        public void GetNewModelSN_StartsTheMonthAt001_ThenFollowsTheHighest()
        {
            // The prefix is "UM", the year offset from 2010 (a digit below 10, otherwise a letter
            // from 'A'), then the month as one hex digit: offset 14 gives 'A'+4 = 'E' and month 12
            // gives 'C', so "UMEC".
            int year = DateTime.Now.Year - 2010;
            string prefix = "UM" + (year < 10 ? year.ToString() : ((char)('A' + year - 10)).ToString())
                + DateTime.Now.Month.ToString("X");
            // With no module rows the month starts at 001.
            Assert.Equal(prefix + "001", _db.GetNewModelSN(SEPC.SN_HEADER.Module));
            Assert.True(_db.InsertModuleData(new DBModuleData { SN = prefix + "041" }));
            Assert.Equal(prefix + "042", _db.GetNewModelSN(SEPC.SN_HEADER.Module));
            Assert.True(_db.InsertModuleData(new DBModuleData { SN = prefix + "999" }));
            Assert.True(_db.InsertModuleData(new DBModuleData { SN = prefix + "1000" }));
            // Gives 1001 rather than 1000, so the highest is taken by value and not as text, where
            // "999" would sort after "1000", and the number grows past three digits.
            Assert.Equal(prefix + "1001", _db.GetNewModelSN(SEPC.SN_HEADER.Module));
        }

        [Fact]
        public void InsertModuleData_LeavesOnlyTheNewRowValid_AndReadsBackEveryField()
        {
            Assert.True(_db.InsertModuleData(new DBModuleData { SN = "UMT0001", PN = "PN-1" }));
            int firstId = _db.GetModuleID("UMT0001");
            DBModuleData data = new DBModuleData
            {
                PN = "PN-2", SN = "UMT0001", ArmSN = "ARM", PCBSN = "PCB", FWVersion = "1.2.3", Type = 3,
                Sensor1SN = "S1", Sensor2SN = "S2", Sensor3SN = "S3", Valve1SN = "V1", Valve2SN = "V2",
                Valve3SN = "V3", Oper = "张三", WorkStation = "WS1"
            };
            // A second row with the same SN; GetModuleData and GetModuleID both resolve to this
            // newer row.
            Assert.True(_db.InsertModuleData(data));

            DBModuleData read = _db.GetModuleData("UMT0001");
            Func<DBModuleData, object[]> fields = d => new object[] { d.PN, d.SN, d.ArmSN, d.PCBSN, d.FWVersion,
                d.Type, d.Sensor1SN, d.Sensor2SN, d.Sensor3SN, d.Valve1SN, d.Valve2SN, d.Valve3SN, d.Oper,
                d.WorkStation, d.ValidFlag };
            // DataCreated and id are not set on data, so they are checked apart below.
            Assert.Equal(fields(data), fields(read));
            Assert.NotEqual("", read.DataCreated);
            Assert.True(read.id > firstId);
            Assert.Equal(read.id, _db.GetModuleID("UMT0001"));
            // An unknown SN gives 0 rather than an error.
            Assert.Equal(0, _db.GetModuleID("UMT9999"));
        }

        [Fact]
        public void InsertTestData_RefusesMissingKeys_AndInvalidatesOtherRunsOfTheCode()
        {
            // An empty ModuleSN or a TestID of 0 is refused.
            Assert.False(AddResult("", 1, 1, "x"));
            Assert.False(AddResult("UMT0001", 0, 1, "x"));
            // With no rows for the SN and code, the next run id is 1; below it is the highest
            // TestID plus 1.
            Assert.Equal(1, _db.GetNextTestID("UMT0001", 1));
            Assert.True(AddResult("UMT0001", 1, 1, "a"));
            Assert.True(AddResult("UMT0001", 1, 1, "b"));
            Assert.Equal(new[] { "T", "T" }, _db.GetCalibList("UMT0001", 1).Select(d => d.ValidFlag));
            Assert.Equal(2, _db.GetNextTestID("UMT0001", 1));

            // Writing run 2 of code 1 flips both rows of run 1 to "F", while the new row is "T".
            Assert.True(AddResult("UMT0001", 2, 1, "c"));
            Assert.Equal(new[] { "F", "F" }, _db.GetCalibList("UMT0001", 1).Select(d => d.ValidFlag));
            Assert.Equal("c", _db.GetCalibList("UMT0001", 2).Single(d => d.ValidFlag == "T").Result);
            Assert.Equal(3, _db.GetNextTestID("UMT0001", 1));
        }

        [Fact]
        public void GetLastTestData_GivesTheNewestRowOfTheCode_OrNull()
        {
            // The returned spec id is used as TestCodeID, because GetLastTestData finds rows by
            // the spec's code string.
            int code = AddSpec("TSP200");
            Assert.Null(_db.GetLastTestData("UMT0001", "TSP999"));
            Assert.Null(_db.GetLastTestData("UMT0001", "TSP200"));
            Assert.True(AddResult("UMT0001", 1, code, "1.0"));
            Assert.True(AddResult("UMT0001", 2, code, "2.0"));

            DBTestData last = _db.GetLastTestData("UMT0001", "TSP200");
            // Run 2 wins as the newest row of the code.
            Assert.Equal(("UMT0001", 2, code, "P", "2.0", "F1", "T"),
                (last.ModuleSN, last.TestID, last.TestCodeID, last.PassFail, last.Result, last.FixtureName, last.ValidFlag));
        }

        [Fact]
        public void RemoveHardwareData_InvalidatesEveryRowOfTheModuleWithThatHardware()
        {
            // Rows of code 102 hold the CPU value in Result, which is what GetModuleSNFromCPU
            // searches.
            Assert.True(AddResult("UMT0001", 1, 102, "CPU-0001"));
            Assert.True(AddResult("UMT0001", 1, 1, "cal"));
            Assert.True(AddResult("UMT0002", 1, 102, "CPU-0002"));
            // Removing the CPU also turns the module's code 1 row to "F"; UMT0002's CPU row stays
            // found.
            Assert.True(_db.RemoveHardwareData("CPU-0001"));

            Assert.Equal("F", _db.GetCalibList("UMT0001", 1).Single().ValidFlag);
            Assert.Equal("", _db.GetModuleSNFromCPU("CPU-0001"));
            Assert.Equal("UMT0002", _db.GetModuleSNFromCPU("CPU-0002"));
        }

        [Fact]
        public void ChangeSN_MovesTheRows_AndNotesTheOldSNOnTheOrderRow()
        {
            // Explicit id 101 so the order rows below (code 101) match a spec, which
            // GetLastTestData needs.
            AddSpec("TSP101", 101);
            Assert.True(AddResult("UMT0001", 1, 101, "ORDER-1"));
            Assert.True(AddResult("UMT0001", 1, 1, "cal"));
            // An empty old SN is refused.
            Assert.False(_db.ChangeSN("", "UMT0002"));
            Assert.True(_db.ChangeSN("UMT0001", "UMT0002"));

            Assert.Equal("UMT0002", _db.GetModuleSNFromOrder("ORDER-1"));
            Assert.Empty(_db.GetCalibList("UMT0001", 1));
            Assert.Single(_db.GetCalibList("UMT0002", 1));
            // The order row's comment is rewritten to name the old SN.
            Assert.Equal("该序列号由UMT0001转来", _db.GetLastTestData("UMT0002", "TSP101").Comments);
        }

        [Fact]
        public void LookUps_FindTheModuleByOrderAndCPU_AndTheHighestSNIndex()
        {
            Assert.Equal("", _db.GetModuleSNFromOrder("ORDER-3"));
            Assert.True(AddResult("UMT0003", 1, 101, "ORDER-3"));
            Assert.True(AddResult("UMT0003", 1, 102, "0123456789ABCDEFGHIJWXYZ"));
            Assert.Equal("UMT0003", _db.GetModuleSNFromOrder("ORDER-3"));
            // A query differing only in the ten middle characters still finds the module.
            Assert.Equal("UMT0003", _db.GetModuleSNFromCPU("0123456789----------WXYZ"));

            Assert.True(AddResult("UMX105", 1, 1, ""));
            Assert.True(AddResult("UMX120", 1, 1, ""));
            Assert.Equal(120, _db.GetMaxSNIndex("UMX"));
            // With no rows under a prefix the result is 100.
            Assert.Equal(100, _db.GetMaxSNIndex("UMQ"));
        }

        [Fact]
        public void GetTestSpecItem_ReadsBySpecIdAndByCode_OrGivesId0()
        {
            int id = AddSpec("TSP300");
            foreach (DBTestSpec spec in new[] { _db.GetTestSpecItem(id), _db.GetTestSpecItem("TSP300") })
            {
                Assert.Equal((id, "TSP300", "V", "mV", 1.5, 2.0, 2.5, "电压", "Voltage"), (spec.id, spec.TestCode,
                    spec.Type, spec.Units, spec.Lower, spec.Nominal, spec.Upper, spec.Description_CN, spec.Description));
            }
            // A missing id or code gives a spec with id 0 rather than null.
            Assert.Equal(0, _db.GetTestSpecItem(id + 1000).id);
            Assert.Equal(0, _db.GetTestSpecItem("TSP999").id);
        }

        [Fact]
        public void OneNetDevices_AreListedRemovedAndNumbered()
        {
            // For OneNet rows the device id sits in Result and the auth key in Comments; OrderBy
            // removes any dependence on row order.
            Assert.True(AddResult("OneNet", 1, 1, "7", "key-7"));
            Assert.True(AddResult("OneNet", 1, 1, "8", "key-8"));
            Assert.Equal(new[] { "7:key-7", "8:key-8" },
                _db.GetValidOneNetList().Select(o => o.DeviceID + ":" + o.AuthKey).OrderBy(s => s));
            Assert.True(_db.RemoveOneNetID("7"));
            Assert.Equal(new[] { "8" }, _db.GetValidOneNetList().Select(o => o.DeviceID));

            // Rows of code 1 do not count: only rows of spec id 19 feed the maximum, and -1 means
            // none.
            Assert.Equal(-1, _db.GetMaxOneNetId());
            int code = AddSpec("TSP510019", 19);
            Assert.True(AddResult("OneNet", 1, code, "9"));
            Assert.True(AddResult("OneNet", 1, code, "10"));
            // 10 beats 9, so the device ids are compared as numbers.
            Assert.Equal(10, _db.GetMaxOneNetId());
        }

        [Fact]
        public void SLKeys_AreListedAndRemoved()
        {
            // SL rows use code 0 and keep the key in Result.
            Assert.True(AddResult("SL", 1, 0, "k1"));
            Assert.True(AddResult("SL", 1, 0, "k2"));
            Assert.True(_db.RemoveSLKeys("k1"));
            // Removing k1 leaves only k2 in the valid list.
            Assert.Equal(new[] { "k2" }, _db.GetValidSLKeys());
        }
    }
}

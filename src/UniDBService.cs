/*
 * Wraps a MySQL database of module records, test results and test specifications, and offers a
 * lazily created shared instance through GetInstance, though the constructor stays public. Init
 * must run before any query, because every method goes through the DBBase object it creates. Rows
 * are never deleted here. Writes mark older rows ValidFlag='F', and most readers filter on
 * ValidFlag='T', so the valid row is the current one. Nearly every method catches all exceptions
 * and returns a neutral value such as an empty string, 0, 1, -1, null or an empty list. Some show
 * a message box or log before doing so.
 */
using PelteTor.Common;
using PelteTor.Modules;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PelteTor.Logger;

namespace PelteTor.Service
{
    public class UniDBService
    {
        /// <summary>
        /// Shared instance returned by GetInstance. It is created on the first call and held in a
        /// static field for the rest of the process.
        /// </summary>
        private static UniDBService _self;
        /// <summary>
        /// Database wrapper set by Init and used by every query method. It is null until Init runs,
        /// and HasInit tests exactly that.
        /// </summary>
        private DBBase _dbCom;

        public UniDBService()
        {
        }
        public static UniDBService GetInstance()
        {
            if (_self == null)
            {
                _self = new UniDBService();
            }
            return _self;
        }
        public bool HasInit()
        {
            return _dbCom != null;
        }

        /// <summary>
        /// Creates a new DBBase and connects to the testerdata schema on the given host, replacing
        /// any earlier wrapper. On failure it shows the error text from DBInit as a warning and
        /// returns false. _dbCom is assigned before the connect attempt, so HasInit reports true
        /// even after a failed Init.
        /// </summary>
        public bool Init(string ip, string usr, string pswd)
        {
            _dbCom = new DBBase();
            string strerr = "";
            // Arguments go in the order schema, user, password, host, and strerr receives the
            // failure text.
            if (!_dbCom.DBInit("testerdata", usr, pswd, ip, ref strerr))
            {
                mMessageBox.ShowWarning("DB Warning:" + strerr);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the next module serial as header text, a one-character year code, a one-character
        /// month code and a counter padded to three digits. It finds the highest serial already
        /// stored with that prefix and adds one. An empty string comes back when the clock looks
        /// wrong or any exception occurs; an error box is shown in both cases.
        /// </summary>
        public string GetNewModelSN(SEPC.SN_HEADER snheader)
        {
            try
            {
                //indx为年份，
                DateTime dtime = DateTime.Now;
                // Years are counted from 2010, so 2024 gives 14.
                int indx = Convert.ToInt32(dtime.ToString("yyyy")) - 2010;
                string str = "";
                // Any year before 2014 gives a value below 4 and is treated as a wrong system
                // clock.
                if (indx < 4)
                {
                    mMessageBox.ShowError("当前系统时间有问题,请检查电脑系统时间");
                    return "";
                }
                // The years 2014 to 2019 give a single digit from 4 to 9.
                if (indx < 10)
                {
                    str = indx.ToString();
                }
                else
                {
                    // From 10 upward, adding 55 gives uppercase letters: 10 + 55 = 65 is 'A', so
                    // 2020 is 'A' and 2024 (14 + 55 = 69) is 'E'.
                    str = ((char)(indx + 55)).ToString();
                }
                dtime = DateTime.Now;//获取月份，并转为16进制
                // The month is written in uppercase hexadecimal without padding: 9 is '9', 10 is
                // 'A' and 12 is 'C', so the month code is one character.
                string hexmonth = Convert.ToInt32(dtime.ToString("MM")).ToString("X");

                // For example, header text X in November 2024 gives the prefix "XEB", and the
                // first serial of that month is "XEB001".
                string preSN = SEPC.SNHeader[(int)snheader] + str + hexmonth;

                //获取数据库中的最大SN
                string strCmd = string.Format("select SN from {0} where SN like @preSN order by char_length(SN) desc, SN desc limit 1", DBData.ModuleTable);


                // The LIKE pattern is the prefix plus '%', so only serials from this header, year
                // and month are looked at. It also counts rows whose ValidFlag is 'F'. Longer
                // serials sort first, so "…1000" ranks above "…999".
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@preSN", preSN + "%") });
                // No serial of this month yet: the month starts at 001.
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return preSN + "001";
                }
                string ID = ds.Tables[0].Rows[0][0].ToString();
                // A value shorter than the prefix holds no counter, so the month starts again at
                // 001.
                if (ID.Length < preSN.Length)
                {
                    return preSN + "001";
                }
                // Strips the prefix to leave the counter. With prefix "XEB", a stored value of
                // "XEB041" leaves "041", which becomes 41, and the method returns "XEB042".
                ID = ID.Substring(preSN.Length);
                // A remainder that is not numeric throws here. The catch then shows the message
                // and returns an empty string.
                int sernumber = Convert.ToInt32(ID);
                sernumber = sernumber + 1;
                // Format "000" pads to three digits but does not cap them. After 999 the counter
                // becomes four digits, which the query above ranks by length.
                return preSN + sernumber.ToString("000");

            }
            catch (Exception ex)
            {
                mMessageBox.ShowError(ex.Message);
                return "";
            }
        }


        /// <summary>
        /// 插入模块信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool InsertModuleData(DBModuleData data)
        {
            // Marks every existing row with this SN invalid, then inserts the new row, so the
            // newest record of a serial is the only one that can be valid. The two statements run
            // as separate calls. If the insert fails, the older rows have already been set to 'F'.
            // A negative count from either call, or any exception, returns false; exceptions are
            // also shown in a message box.
            try
            {

                string strCMD = string.Format("update {0} set ValidFlag='F' where SN=@SN", DBData.ModuleTable);
                // Only a negative count is taken as failure. Updating zero rows is the normal case
                // for a new serial.
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCMD, new MySqlParameter[] { new MySqlParameter("@SN", data.SN) }) < 0)
                {
                    return false;
                }

                // Type is formatted into the SQL text as a number, while every other column is
                // bound as a parameter.
                strCMD = string.Format(@"insert into {0} (PN, SN, ArmSN,PCBSN,
                            FWVersion, Type, Sensor1SN,Sensor2SN,Sensor3SN,Valve1SN,Valve2SN,Valve3SN,
                            Oper,WorkStation,ValidFlag) 
                            values (@PN, @SN, @ArmSN, @PCBSN, @FWVersion, {1}, @Sensor1SN, @Sensor2SN, @Sensor3SN, @Valve1SN, @Valve2SN, @Valve3SN, @Oper, @WorkStation, @ValidFlag)", DBData.ModuleTable,
                                data.Type);
                MySqlParameter[] pars = new MySqlParameter[]
                {
                    new MySqlParameter("@PN", data.PN),
                    new MySqlParameter("@SN", data.SN),
                    new MySqlParameter("@ArmSN", data.ArmSN),
                    new MySqlParameter("@PCBSN", data.PCBSN),
                    new MySqlParameter("@FWVersion", data.FWVersion),
                    new MySqlParameter("@Sensor1SN", data.Sensor1SN),
                    new MySqlParameter("@Sensor2SN", data.Sensor2SN),
                    new MySqlParameter("@Sensor3SN", data.Sensor3SN),
                    new MySqlParameter("@Valve1SN", data.Valve1SN),
                    new MySqlParameter("@Valve2SN", data.Valve2SN),
                    new MySqlParameter("@Valve3SN", data.Valve3SN),
                    new MySqlParameter("@Oper", data.Oper),
                    new MySqlParameter("@WorkStation", data.WorkStation),
                    new MySqlParameter("@ValidFlag", data.ValidFlag)
                };
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCMD, pars) < 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                mMessageBox.ShowError(ex.Message);
                return false;
            }



        }

        /// <summary>
        /// Reads the valid row for a serial into DBModuleData by column position, so the module
        /// table's columns must stay in the order that indexes 0 to 16 expect. When no valid row
        /// exists, it returns the object as freshly constructed. When a conversion throws, it
        /// returns the object as far as it was filled, after an error box. Callers therefore
        /// inspect fields rather than testing for null.
        /// </summary>
        public DBModuleData GetModuleData(string strSN)
        {            
            DBModuleData info = new DBModuleData();
            try
            {
                string strCmd = string.Format("select * from {0} where SN=@SN and ValidFlag='T'", DBData.ModuleTable);


                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@SN", strSN) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {                    
                    return info;
                }
                // Only the first returned row is read. With no ORDER BY, if several rows were
                // valid, which one comes first is up to the database.
                info.id= Convert.ToInt32(ds.Tables[0].Rows[0][0].ToString());
                info.PN = ds.Tables[0].Rows[0][1].ToString();
                info.SN = ds.Tables[0].Rows[0][2].ToString();
                info.ArmSN = ds.Tables[0].Rows[0][3].ToString();
                info.PCBSN = ds.Tables[0].Rows[0][4].ToString();
                info.FWVersion = ds.Tables[0].Rows[0][5].ToString();
                // A NULL Type arrives as an empty string, and Convert.ToInt32 then throws a
                // FormatException that lands in the catch.
                info.Type = Convert.ToInt32(ds.Tables[0].Rows[0][6].ToString());
                info.Sensor1SN = ds.Tables[0].Rows[0][7].ToString();
                info.Sensor2SN = ds.Tables[0].Rows[0][8].ToString();
                info.Sensor3SN = ds.Tables[0].Rows[0][9].ToString();
                info.Valve1SN = ds.Tables[0].Rows[0][10].ToString();
                info.Valve2SN = ds.Tables[0].Rows[0][11].ToString();
                info.Valve3SN = ds.Tables[0].Rows[0][12].ToString();
                info.Oper = ds.Tables[0].Rows[0][13].ToString();
                info.WorkStation = ds.Tables[0].Rows[0][14].ToString();
                info.ValidFlag = ds.Tables[0].Rows[0][15].ToString();
                info.DataCreated = ds.Tables[0].Rows[0][16].ToString();
                
                return info;

            }
            catch (Exception ex)
            {
                mMessageBox.ShowError(ex.Message);
                return info;
            }

        }


        /// <summary>
        /// 测试之前需要删除之前有效的测试数据
        /// </summary>
        /// <param name="hardware"></param>
        /// <returns></returns>
        public bool RemoveHardwareData(string hardware)
        {
            // Finds every module whose valid test-code-102 result equals the given hardware value.
            // It then marks all test rows of those modules invalid, across every test code and not
            // only 102. It returns true when nothing matches, and false on the first failed update
            // or on any exception.
            try
            {
                string strCmd = string.Format("select ModuleSN from {0} where TestCodeID='102' and ValidFlag='T' and Result=@hardware", DBData.TestDataTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@hardware", hardware) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return true;
                }
                // Runs one update per matching row. A module listed twice is simply updated twice
                // with the same effect.
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    string strSN = ds.Tables[0].Rows[i][0].ToString();
                    strCmd = string.Format("update {0} set ValidFlag='F' where ModuleSN=@ModuleSN", DBData.TestDataTable);
                    if (_dbCom.ExecuteNonQuery(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@ModuleSN", strSN) }) < 0)
                    {
                        return false;
                    }
                }                
                return true;

            }
            catch
            {
                return false;
            }

        }
        public bool InsertTestData(DBTestData mTestData)
        {
            // Refuses input with an empty module SN or a TestID of 0. It then invalidates the
            // earlier rows of the same module and test code whose TestID differs, and inserts the
            // new row. Rows with the same TestID are left alone, so several results from one test
            // run can stay valid together.
            try
            {
                if (string.IsNullOrEmpty(mTestData.ModuleSN) || mTestData.TestID == 0)
                {
                    return false;
                }
                // TestCodeID and TestID are formatted into the SQL text, and only the module SN is
                // bound.
                string strCMD = string.Format("update {0} set ValidFlag='F' where ModuleSN=@ModuleSN and TestCodeID={1} and TestID!={2}", DBData.TestDataTable, mTestData.TestCodeID, mTestData.TestID);
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCMD, new MySqlParameter[] { new MySqlParameter("@ModuleSN", mTestData.ModuleSN) }) < 0)
                {
                    return false;
                }

                strCMD = string.Format(@"insert into {0} (ModuleSN, TestID, TestCodeID,PassFail,Result, FixtureName, Comments,ValidFlag) 
                            values (@ModuleSN, {1}, {2}, @PassFail, @Result, @FixtureName, @Comments, @ValidFlag)", DBData.TestDataTable,
                    mTestData.TestID, mTestData.TestCodeID);
                MySqlParameter[] pars = new MySqlParameter[]
                {
                    new MySqlParameter("@ModuleSN", mTestData.ModuleSN),
                    new MySqlParameter("@PassFail", mTestData.PassFail),
                    new MySqlParameter("@Result", mTestData.Result),
                    new MySqlParameter("@FixtureName", mTestData.FixtureName),
                    new MySqlParameter("@Comments", mTestData.Comments),
                    new MySqlParameter("@ValidFlag", mTestData.ValidFlag)
                };
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCMD, pars) < 0)
                {
                    return false;
                }
                return true;

            }
            catch
            {
                return false;
            }

        }

        public bool ChangeSN(string oldSN,string newSN)
        {
            // Renames a module in every test row, valid or not, then writes onto the test-code-101
            // rows of the new SN a Chinese sentence that names the old SN. Both SNs must be
            // non-empty. The module table is not changed by this method.
            try
            {
                if (string.IsNullOrEmpty(oldSN) || string.IsNullOrEmpty(newSN))
                {
                    return false;
                }
                string strCmd = string.Format("update {0} set ModuleSN=@newSN where ModuleSN=@oldSN ", DBData.TestDataTable);
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@newSN", newSN), new MySqlParameter("@oldSN", oldSN) }) < 0)
                {
                    return false;
                }

                // This runs after the rename so that the moved rows are found under newSN. Rows
                // that already carried newSN before the rename receive the same comment.
                strCmd = string.Format("update {0} set Comments=@Comments where ModuleSN=@newSN and TestCodeID='101'", DBData.TestDataTable);
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@Comments", "该序列号由" + oldSN + "转来"), new MySqlParameter("@newSN", newSN) }) < 0)
                {
                    return false;
                }
                return true;

            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Returns the id of the valid module row for the SN. It returns 0 when no row exists, the
        /// id is empty, or any error occurs, so callers read 0 as not found.
        /// </summary>
        public int GetModuleID(string moduleSN)
        {
            try
            {
                string strCmd = string.Format("select id from {0} where SN=@SN and ValidFlag='T'", DBData.ModuleTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@SN", moduleSN) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return 0;
                }
                string ID = ds.Tables[0].Rows[0][0].ToString();
                if (ID == "")
                {
                    return 0;
                }
                return Convert.ToInt32(ID);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts on from the highest TestID for this module and test code, including rows marked
        /// invalid. For example, existing TestIDs 1 and 3 give 4. Any error also returns 1.
        /// </summary>
        public int GetNextTestID(string ModuleSN, int testCodeId)
        {
            try
            {
                string strCmd = string.Format("select max(TestID) from {0} where ModuleSN=@ModuleSN and TestCodeID={1}", DBData.TestDataTable, testCodeId);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@ModuleSN", ModuleSN) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return 1;
                }
                string ID = ds.Tables[0].Rows[0][0].ToString();
                // max() over no matching rows still returns one row holding NULL. That NULL reads
                // as an empty string here, so the first test of a module gets 1.
                if (ID == "")
                {
                    return 1;
                }
                return Convert.ToInt32(ID) + 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Looks up a spec row by its id and maps nine columns by position. info.id stays 0 when
        /// the row is missing or its id is empty, which is how callers tell that nothing was found.
        /// </summary>
        public DBTestSpec GetTestSpecItem(int testCodeId)
        {
            DBTestSpec info = new DBTestSpec();
            info.id = 0;
            try
            {
                string strCmd = string.Format("select * from {0} where id={1}", DBData.TestSpecTable, testCodeId);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, null);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return info;
                }
                string ID = ds.Tables[0].Rows[0][0].ToString();
                if (ID == "")
                {
                    return info;
                }
                info.id = Convert.ToInt32(ID);
                info.TestCode = ds.Tables[0].Rows[0][1].ToString();
                info.Type = ds.Tables[0].Rows[0][2].ToString();
                info.Units = ds.Tables[0].Rows[0][3].ToString();
                info.Lower = AConvert.ToDouble( ds.Tables[0].Rows[0][4].ToString());
                info.Nominal = AConvert.ToDouble(ds.Tables[0].Rows[0][5].ToString());
                info.Upper = AConvert.ToDouble(ds.Tables[0].Rows[0][6].ToString());
                info.Description_CN = ds.Tables[0].Rows[0][7].ToString();
                info.Description = ds.Tables[0].Rows[0][8].ToString();
                return info;
            }
            catch
            {
                return info;
            }
        }
        /// <summary>
        /// 获取最大OneNetID
        /// </summary>
        /// <returns></returns>
        public int GetMaxOneNetId()
        {
            // Works in two steps. It finds the spec id whose TestCode is TSP510019, then takes the
            // highest Result among test rows carrying that id, including rows marked invalid. It
            // returns -1 when either lookup finds nothing, and also on an error after logging it.
            try
            {
                string strCmd = string.Format("select id from {0} where TestCode='{1}'", DBData.TestSpecTable, "TSP510019");
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, null);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return -1;
                }
                int testCodeId=Convert.ToInt32( ds.Tables[0].Rows[0][0].ToString());


                // Result is text, so it is ordered as a number: "10" sorts above "9".
                strCmd = $"select Result FROM {DBData.TestDataTable} where TestCodeID={testCodeId} order by cast(Result as signed) desc limit 1";
                ds = _dbCom.GetDataSet(CommandType.Text, strCmd, null);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return -1;
                }
                return AConvert.ToInt32(ds.Tables[0].Rows[0][0].ToString());

                
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return -1;
        }

        /// <summary>
        /// One pair read from a test row, with the Result column going to DeviceID and the Comments
        /// column going to AuthKey.
        /// </summary>
        public class OneNetCfg
        {
            public string DeviceID = "";
            public string AuthKey = "";
        }
        /// <summary>
        /// 还有有效的仪器列表
        /// </summary>
        /// <returns></returns>
        public List<OneNetCfg> GetValidOneNetList()
        {
            List<OneNetCfg> list = new List<OneNetCfg>();
            // Collects every valid test row with TestCodeID 1, in the order the database returns
            // them. An empty list means either no rows or an error; the two cases look the same to
            // the caller.
            try
            {
                string strCmd = string.Format("select Result,Comments from {0} where TestCodeID=1 and ValidFlag='T'", DBData.TestDataTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, null);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return list;
                }
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    OneNetCfg one=new OneNetCfg();
                    one.DeviceID = ds.Tables[0].Rows[i][0].ToString();
                    one.AuthKey = ds.Tables[0].Rows[i][1].ToString();
                    list.Add(one);
                }
                return list;
            }
            catch
            {
                return list;
            }
        }

        /// <summary>
        /// 删除指定的OneNet
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool RemoveOneNetID(string key)
        {
            // Marks invalid every test-code-1 row whose Result equals key, whatever its module. It
            // returns true even when no row matched, because only a negative count counts as
            // failure.
            try
            {
                string strCmd = string.Format("update {0} set ValidFlag='F' where Result=@key and TestCodeID=1", DBData.TestDataTable);
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@key", key) }) < 0)
                {
                    return false;
                }
                return true;

            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// 还有有效的SL钥匙
        /// </summary>
        /// <returns></returns>
        public List<string> GetValidSLKeys()
        {
            List<string> list = new List<string>();
            // Works like the OneNet list but for TestCodeID 0, and keeps only the Result text of
            // each valid row.
            try
            {
                string strCmd = string.Format("select Result from {0} where TestCodeID=0 and ValidFlag='T'", DBData.TestDataTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, null);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return list;
                }
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    list.Add(dr[0].ToString());
                }
                return list;
            }
            catch
            {
                return list;
            }
        }

        /// <summary>
        /// 删除指定的SL钥匙
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool RemoveSLKeys(string key)
        {
            // Counterpart of RemoveOneNetID for test code 0. Updating zero rows still returns
            // true.
            try
            {
                string strCmd = string.Format("update {0} set ValidFlag='F' where Result=@key and TestCodeID=0", DBData.TestDataTable);
                if (_dbCom.ExecuteNonQuery(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@key", key) }) < 0)
                {
                    return false;
                }
                return true;

            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Uses the same column mapping as the id overload, but selects the spec by its TestCode
        /// text, bound as a parameter.
        /// </summary>
        public DBTestSpec GetTestSpecItem(string sTestCode)
        {
            DBTestSpec info = new DBTestSpec();
            info.id = 0;
            try
            {
                string strCmd = string.Format("select * from {0} where TestCode=@TestCode", DBData.TestSpecTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@TestCode", sTestCode) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return info;
                }
                string ID = ds.Tables[0].Rows[0][0].ToString();
                if (ID == "")
                {
                    return info;
                }
                info.id = Convert.ToInt32(ID);
                info.TestCode = ds.Tables[0].Rows[0][1].ToString();
                info.Type = ds.Tables[0].Rows[0][2].ToString();
                info.Units = ds.Tables[0].Rows[0][3].ToString();
                info.Lower = Convert.ToDouble(ds.Tables[0].Rows[0][4].ToString());
                info.Nominal = Convert.ToDouble(ds.Tables[0].Rows[0][5].ToString());
                info.Upper = Convert.ToDouble(ds.Tables[0].Rows[0][6].ToString());
                info.Description_CN = ds.Tables[0].Rows[0][7].ToString();
                info.Description = ds.Tables[0].Rows[0][8].ToString();
                return info;
            }
            catch
            {
                return info;
            }
        }
        public string GetModuleSNFromOrder(string order)
        {
            // Finds the module whose valid test-code-101 result equals the order text. The whole
            // row is mapped into a DBTestData, but only ModuleSN is returned. A conversion failure
            // in any other column still ends in an empty string, after it is logged.
            try
            {
                string strCmd = string.Format("select * FROM {0} where TestCodeID='101' and ValidFlag='T' and Result=@order", DBData.TestDataTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@order", order) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return "";
                }
                // Column positions 0 to 9 must match the test table layout. That same layout is
                // read by GetModuleSNFromCPU, GetLastTestData and GetCalibList.
                DBTestData tmp = new DBTestData();
                tmp.id = Convert.ToInt32(ds.Tables[0].Rows[0][0].ToString());
                tmp.ModuleSN = ds.Tables[0].Rows[0][1].ToString();
                tmp.TestID = Convert.ToInt32(ds.Tables[0].Rows[0][2].ToString());
                tmp.TestCodeID = Convert.ToInt32(ds.Tables[0].Rows[0][3].ToString());
                tmp.PassFail = ds.Tables[0].Rows[0][4].ToString();
                tmp.Result = ds.Tables[0].Rows[0][5].ToString();
                tmp.FixtureName = ds.Tables[0].Rows[0][6].ToString();
                tmp.ImportedDate = ds.Tables[0].Rows[0][7].ToString();
                tmp.ValidFlag = ds.Tables[0].Rows[0][8].ToString();
                tmp.Comments = ds.Tables[0].Rows[0][9].ToString();

                return tmp.ModuleSN;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return "";
        }

        public string GetModuleSNFromCPU(string cpu)
        {
            // Matches a CPU identifier against valid test-code-102 results with LIKE, newest
            // ImportedDate first, and returns the module SN of the top row. A null cpu throws on
            // Length, and the catch logs it and returns an empty string.
            try
            {
                // For input longer than 22 characters, characters 10 to 19 are replaced by one
                // '%', so the match ignores them. For example, a 24-character value keeps its
                // first 10 and last 4 characters around the wildcard. Shorter input is matched
                // whole, and any '%' or '_' inside it still acts as a wildcard.
                if (cpu.Length > 22)
                {
                    cpu = cpu.Substring(0, 10) + "%" + cpu.Substring(20, cpu.Length - 20);
                }
                string strCmd = string.Format("select * FROM {0} where TestCodeID='102' and ValidFlag='T' and Result like @cpu order by ImportedDate desc", DBData.TestDataTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@cpu", cpu) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return "";
                }
                DBTestData tmp = new DBTestData();
                tmp.id = Convert.ToInt32(ds.Tables[0].Rows[0][0].ToString());
                tmp.ModuleSN = ds.Tables[0].Rows[0][1].ToString();
                tmp.TestID = Convert.ToInt32(ds.Tables[0].Rows[0][2].ToString());
                tmp.TestCodeID = Convert.ToInt32(ds.Tables[0].Rows[0][3].ToString());
                tmp.PassFail = ds.Tables[0].Rows[0][4].ToString();
                tmp.Result = ds.Tables[0].Rows[0][5].ToString();
                tmp.FixtureName = ds.Tables[0].Rows[0][6].ToString();
                tmp.ImportedDate = ds.Tables[0].Rows[0][7].ToString();
                tmp.ValidFlag = ds.Tables[0].Rows[0][8].ToString();
                tmp.Comments = ds.Tables[0].Rows[0][9].ToString();

                return tmp.ModuleSN;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message +ex.InnerException+ ex.StackTrace);
            }
            return "";
        }

        /// <summary>
        /// 获取最大的SN序号
        /// </summary>
        /// <param name="preSN"></param>
        /// <returns></returns>
        public int GetMaxSNIndex(string preSN, int minvalue = 100)
        {
            // Scans valid test rows whose ModuleSN contains preSN anywhere. It returns the largest
            // number left after preSN is removed from each SN, but never less than minvalue. For
            // example, preSN "AB" with SNs "AB120" and "AB098" and minvalue 100 gives 120; with
            // only "AB098" it gives 100.
            try
            {
                string strCmd = string.Format("select * FROM {0} where ModuleSN like @preSN and ValidFlag='T'", DBData.TestDataTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@preSN", "%" + preSN + "%") });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return minvalue;
                }
                int sn = minvalue;
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // Column 1 is ModuleSN. Replace removes every occurrence of preSN, not only
                    // the leading one.
                    int tmp = AConvert.ToInt32(ds.Tables[0].Rows[i][1].ToString().Replace(preSN, ""));
                    if (sn < tmp)
                    {
                        sn = tmp;
                    }
                }
                return sn;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return minvalue;

        }

        public DBTestData GetLastTestData(string strSN, string TestCode)
        {
            // Resolves the test code text to its spec id, then returns the newest row by id for
            // this module and code, whether valid or not. It returns null when the code or the row
            // is missing or any error occurs, unlike the spec lookups, which return an empty
            // object.
            try
            {
                DBTestData info = new DBTestData();
                string strCmd = string.Format("select id from {0} where TestCode=@TestCode", DBData.TestSpecTable);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@TestCode", TestCode) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return null;
                }
                info.TestCodeID = Convert.ToInt32(ds.Tables[0].Rows[0][0].ToString());
                // These are filled in first so the second query can use them. Both are then
                // overwritten from the row that was found.
                info.ModuleSN = strSN;

                strCmd = string.Format("select * FROM {0} where ModuleSN=@ModuleSN and TestCodeID={1} order by id desc limit 1 ", DBData.TestDataTable, info.TestCodeID);
                ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@ModuleSN", info.ModuleSN) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return null;
                }

                info.id = Convert.ToInt32(ds.Tables[0].Rows[0][0].ToString());
                info.ModuleSN = ds.Tables[0].Rows[0][1].ToString();
                info.TestID = Convert.ToInt32(ds.Tables[0].Rows[0][2].ToString());
                info.TestCodeID = Convert.ToInt32(ds.Tables[0].Rows[0][3].ToString());
                info.PassFail = ds.Tables[0].Rows[0][4].ToString();
                info.Result = ds.Tables[0].Rows[0][5].ToString();
                info.FixtureName = ds.Tables[0].Rows[0][6].ToString();
                info.ImportedDate = ds.Tables[0].Rows[0][7].ToString();
                info.ValidFlag = ds.Tables[0].Rows[0][8].ToString();
                info.Comments = ds.Tables[0].Rows[0][9].ToString();

                return info;
            }
            catch
            {
                return null;
            }

        }

        public List<DBTestData> GetCalibList(string strSN, int iTestID)
        {
            List<DBTestData> list = new List<DBTestData>();
            // Returns every row of test code 1 for this module and TestID, whatever its ValidFlag,
            // in the order the database returns them. An empty list covers both no rows and
            // errors. If a conversion fails partway through, the rows already added are still
            // returned.
            try
            {
                string strCmd = string.Format("select * from {0} where ModuleSN=@ModuleSN and TestCodeID=1 and TestID={1}", DBData.TestDataTable, iTestID);
                DataSet ds = _dbCom.GetDataSet(CommandType.Text, strCmd, new MySqlParameter[] { new MySqlParameter("@ModuleSN", strSN) });
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return list;
                }
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DBTestData tmp = new DBTestData();
                    tmp.id = Convert.ToInt32(ds.Tables[0].Rows[i][0].ToString());
                    tmp.ModuleSN = ds.Tables[0].Rows[i][1].ToString();
                    tmp.TestID = Convert.ToInt32(ds.Tables[0].Rows[i][2].ToString());
                    tmp.TestCodeID = Convert.ToInt32(ds.Tables[0].Rows[i][3].ToString());
                    tmp.PassFail = ds.Tables[0].Rows[i][4].ToString();
                    tmp.Result = ds.Tables[0].Rows[i][5].ToString();
                    tmp.FixtureName = ds.Tables[0].Rows[i][6].ToString();
                    tmp.ImportedDate = ds.Tables[0].Rows[i][7].ToString();
                    tmp.ValidFlag = ds.Tables[0].Rows[i][8].ToString();
                    tmp.Comments = ds.Tables[0].Rows[i][9].ToString();

                    list.Add(tmp);
                }
                return list;
            }
            catch
            {
                return list;
            }
        }


    }
}

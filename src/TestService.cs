/*
 * Runs database maintenance and diagnostic helpers on top of DBService, plus plain HTTP fetch
 * helpers. Fix is the main path: it reads the current report columns, system settings,
 * translations and parameters. The CheckAndInser* and TruncParam helpers each return a list of
 * commands without running them, and Fix runs the whole batch in one RunEditCmds call at the end.
 * DeleteCascadeData finds entity types by reflection and follows foreign-key relations through
 * GetTypeFKFromRecursive and GetTypeFKFromRecursiveItem to collect dependent rows, then deletes
 * them deepest first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Web;
using CounsellorBL.Common;
using Newtonsoft.Json.Linq;
using OT.COM.ArsenalDB;
using OT.COM.ArsenalDB.SQL;
using OT.COM.LogisticsUtil;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;
using System.Threading.Tasks;
using System.Net;
using System.Reflection;

namespace CounsellorBL
{
    /// <summary>
    /// Most members build Command objects through the ArsenalDB command factories. They get an
    /// ArsenalInterface from ArsenalDBMgr.GetInst for the first or only command and run the work
    /// through it.
    /// </summary>
    public class TestService : DBService
    {
        /// <summary>
        /// Main table name, resolved from the tb_sys_translation entity type rather than a literal
        /// string.
        /// </summary>
        public override string MainTable
        {
            get
            {
                return GetMainTableName(typeof(tb_sys_translation));
            }
        }      
        public TestService()
        {
        }

        /// <summary>
        /// Inserts one tb_sys_org row with fixed uid and name values; a second call tries to insert
        /// the same uid again.
        /// </summary>
        public void TestInsert()
        {
            Command objCommand = Command.SetupInsertCmd(new tb_sys_org() {uid ="2" ,name = "ssss" });

            // The interface is chosen from the command and given the default system column info,
            // the same pairing used by most edit paths below.
            ArsenalInterface objInter = ArsenalDBMgr.GetInst(objCommand, this.GetDefaultSystemColumnInfo());

            objInter.RunEditSingleCmd(objCommand);
        }

        /// <summary>
        /// Exposes CustomizeDBMgr.SettingData as returned, with no filtering or conversion.
        /// </summary>
        public static ConcurrentDictionary<string, string> GetSetting()
        {
            return CustomizeDBMgr.SettingData;
        }

        /// <summary>
        /// Downloads the response body as a string. ConfigureAwait(false) lets the continuation
        /// resume without the caller's synchronization context, which avoids a deadlock if a caller
        /// blocks on the task.
        /// </summary>
        public static async Task<String> GetURL(Uri i_url)
        {
            using (HttpClient client = new HttpClient())
            {
                return await client.GetStringAsync(i_url).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Fetches every URL concurrently on one shared HttpClient and blocks until all finish. A
        /// null array yields an empty list, and a malformed URL throws from the Uri constructor
        /// before any request is awaited.
        /// </summary>
        public static List<string> GetURLAync(string[] i_url)
        {
            List<string> retVal = new List<string>();

            if (i_url != null)
            {
                List<Task<string>> ltTask = new List<Task<string>>();
                using (HttpClient client = new HttpClient())
                {
                    foreach (string sUrl in i_url)
                    {
                        // Each GetStringAsync starts its request immediately, so all requests are
                        // in flight before the wait below.
                        ltTask.Add(client.GetStringAsync(new Uri(sUrl)));
                    }
                    Task[] task = ltTask.ToArray();
                    // WaitAll must finish inside the using block so the client is not disposed
                    // while requests are pending; if any request faults, WaitAll throws an
                    // AggregateException and no results are returned.
                    Task.WaitAll(task);
                }

                // Results are read in the same order as the input array, not in completion order,
                // so retVal[i] always matches i_url[i].
                foreach (Task<string> curTask in ltTask)
                {
                    retVal.Add(curTask.Result);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Sequential counterpart of GetURLAync: a fresh WebClient per URL and one blocking
        /// download at a time. A null array gives an empty list, and the first failure throws out
        /// of the loop.
        /// </summary>
        public static List<string> GetURLOrigin(string[] i_url)
        {
            List<string> retVal = new List<string>();
            if (i_url != null)
            {
                foreach (string sUrl in i_url)
                {
                    using (WebClient client = new WebClient())
                    {
                        retVal.Add(client.DownloadString(sUrl));
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Inserts 100 translation rows, i = 100 to 199, named Test100 to Test199 in language
        /// zh-Hant, all with the same fixed org and user uids.
        /// </summary>
        public void FillTrans()
        {
            List<Command> lCmds = new List<Command>();
            for (int i = 100; i < 200; i++)
            {
                Command objCmd =
                    Command.SetupInsertCmd(new tb_sys_translation()
                    {
                        create_org_uid = "001",
                        update_org_uid = "001",
                        create_user_uid = "3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8",
                        update_user_uid = "3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8",
                        name = $"Test{i}",
                        language = "zh-Hant",
                        trans = $"測試{i}"
                    });

                lCmds.Add(objCmd);
            }

            // The list is never empty here because the loop always adds 100 commands. The first
            // command only selects the interface, and all commands run in one RunEditCmds call.
            Command cmdAny = lCmds[0];
            ArsenalInterface objInter = ArsenalDBMgr.GetInst(cmdAny, this.GetDefaultSystemColumnInfo());
            objInter.RunEditCmds(lCmds);
        }
        /// <summary>
        /// Walks every entity type in the data-model assemblies and looks for foreign relations
        /// that point back at the type's own table. For each such relation it counts key pairs
        /// whose local and referenced column names match.
        /// </summary>
        public static void FindSelfFK()
        {
            string projectPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
            projectPath = projectPath.Substring(0, projectPath.LastIndexOf("/", StringComparison.OrdinalIgnoreCase));

            // List all assembly and filter some of them which are not related to our project, like Microsoft, System...etc.
            var ARsAll = AppDomain.CurrentDomain.GetAssemblies().Where(f => !f.IsDynamic && (f.FullName.IndexOf("SoldierData", StringComparison.OrdinalIgnoreCase) != -1) && f.CodeBase != null && f.CodeBase.StartsWith(projectPath, StringComparison.OrdinalIgnoreCase)).ToArray();

            List<Type> ltTypeAll = new List<Type>();
            foreach (var assemblyCur in ARsAll)
            {
                // Only types whose direct base type is EntityBase are collected; a class derived
                // from another entity class is skipped.
                ltTypeAll.AddRange(assemblyCur.GetTypes().Where(f => f.BaseType == typeof(EntityBase)));
            }

            foreach (var tCur in ltTypeAll)
            {
                // Finds relations where the table references itself; the count is computed and not
                // used.
                var lForeign = EntityUtil.GetClassAttribute<TableMiscAttribute>(tCur).Data.ForeignRelations.Where(f => f.Value.ForeignTable == tCur.Name).ToList();
                if (lForeign.Count == 0)
                    continue;
                foreach (KeyValuePair<string, ForeignRelation> keyValuePair in lForeign)
                {
                    int nCountTemp = 0;
                    // A pair counts when the child column name equals the parent column it
                    // references, for example a key "parent_uid" mapped to "parent_uid".
                    foreach (var sCur in keyValuePair.Value.Pars.Keys)
                    {
                        if (sCur == keyValuePair.Value.Pars[sCur])
                            nCountTemp++;
                    }
                }

            }
        }
        /// <summary>
        /// Deletes every row that depends, directly or through further relations, on the rows of
        /// i_sTable matching i_dicCond. The rows matched by i_dicCond in i_sTable itself are not
        /// added to the delete list.
        /// </summary>
        public void DeleteCascadeData(string i_sTable, Dictionary<string, object> i_dicCond)
        {
            string projectPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
            projectPath = projectPath.Substring(0, projectPath.LastIndexOf("/", StringComparison.OrdinalIgnoreCase));

            // List all assembly and filter some of them which are not related to our project, like Microsoft, System...etc.
            var ARsAll = AppDomain.CurrentDomain.GetAssemblies().Where(f => !f.IsDynamic && (f.FullName.IndexOf("SoldierData", StringComparison.OrdinalIgnoreCase) != -1) && f.CodeBase != null && f.CodeBase.StartsWith(projectPath, StringComparison.OrdinalIgnoreCase)).ToArray();

            List<Type> ltTypeAll = new List<Type>();
            foreach (var assemblyCur in ARsAll)
            {
                ltTypeAll.AddRange(assemblyCur.GetTypes().Where(f => f.BaseType == typeof(EntityBase)));
            }

            // The list is built level by level: direct dependents first, and each dependent's own
            // subtree appended after the whole level. So a row always appears after the row it
            // depends on.
            var ltTypeParentTables = GetTypeFKFromRecursive(ltTypeAll, i_sTable, i_dicCond);
            // Reversing puts every child before its parent, for example [A, B, A1, B1] becomes
            // [B1, A1, B, A]. This keeps the delete order from breaking foreign-key constraints
            // while parents still exist.
            ltTypeParentTables.Reverse();

            List<Command> lcmds = new List<Command>();
            foreach (Tuple<Type,Dictionary<string,object>> ltTypeParentTableCur in ltTypeParentTables)
            {
                // A new entity of the dependent type is filled with just {"uid": value}, so each
                // delete command targets one row by uid.
                EntityBase oEntity = ClassHelper.GetInstByType(ltTypeParentTableCur.Item1) as EntityBase;
               
                oEntity.FillData(ltTypeParentTableCur.Item2);
                Command cmdDel = Command.SetupDeleteCmd(oEntity);
                lcmds.Add(cmdDel);

            }

            // If nothing depends on the given rows, no interface is created and nothing is run.
            if(lcmds.Count >0)
            {
                Command cmdAny = lcmds[0];
                ArsenalInterface objInter = ArsenalDBMgr.GetInst(cmdAny, this.GetDefaultSystemColumnInfo());
                objInter.RunEditCmds(lcmds);
            }
        }

        /// <summary>
        /// Depth-first expansion: find the direct dependents of i_sTable, then recurse into each
        /// dependent row using its table name and its uid as the new condition. Recursion stops at
        /// rows that nothing references.
        /// </summary>
        public List<Tuple<Type,Dictionary<string,object>>> GetTypeFKFromRecursive(List<Type> ltAll, string i_sTable, Dictionary<string, object> i_dicCond, int i_nLevel = 0)
        {
            List<Tuple<Type, Dictionary<string, object>>> retVal = new List<Tuple<Type, Dictionary<string, object>>>();
            var ltDependents = GetTypeFKFromRecursiveItem(ltAll, i_sTable, i_dicCond);
            if(ltDependents.Count >0)
            {
                retVal.AddRange(ltDependents);
                foreach (var curType in ltDependents)
                {
                    // From the second level on, the condition is always {"uid": ...}, so only
                    // relations with exactly one key pair that references the parent's "uid"
                    // column can match.
                    var subA = GetTypeFKFromRecursive(ltAll, curType.Item1.Name, curType.Item2, i_nLevel+1);
                    retVal.AddRange(subA);
                }
            }

            return retVal;
        }

        /// <summary>
        /// For each entity type, finds foreign relations whose ForeignTable equals i_sTable and
        /// queries the rows that match i_dicCond through that relation. Each row is returned as
        /// (type, {"uid": value}). Returns an empty list if either list argument is null.
        /// </summary>
        public static List<Tuple<Type,Dictionary<string,object>>> GetTypeFKFromRecursiveItem(List<Type> ltAll, string i_sTable, Dictionary<string, object> i_dicCond)
        {
            List<Tuple<Type, Dictionary<string, object>>> retVal = new List<Tuple<Type, Dictionary<string, object>>>();
            if (ltAll != null && i_dicCond != null)
            {
                foreach (Type tCur in ltAll)
                {
                    // Pars maps the dependent table's column (key) to the parent column it
                    // references (value). The value is looked up in i_dicCond and the key is used
                    // in the WHERE clause.
                    var lForeign = EntityUtil.GetClassAttribute<TableMiscAttribute>(tCur).Data.ForeignRelations.Where(f => f.Value.ForeignTable == i_sTable).ToList();

                    if (lForeign.Count == 0)
                        continue;

                    // SetFullDirty marks every column, and the instance is used as the select
                    // template for every matching relation of this type.
                    EntityBase oEntity = ClassHelper.GetInstByType(tCur) as EntityBase;

                    oEntity.SetFullDirty();

                    foreach (KeyValuePair<string, ForeignRelation> keyValuePair in lForeign)
                    {
                        // 必須是符合碼是全匹配 
                        if (keyValuePair.Value.Pars.Keys.Count == i_dicCond.Count)
                        {
                            bool bFail = false;
                            List<WhereNode> lwhere = new List<WhereNode>();
                            foreach (var sCur in keyValuePair.Value.Pars.Keys)
                            {
                                var sValTemp = keyValuePair.Value.Pars[sCur];
                                // A referenced column missing from the condition marks the
                                // relation as failed; the loop keeps going, but no query is
                                // issued.
                                if (!i_dicCond.ContainsKey(sValTemp))
                                {
                                    bFail = true;
                                    continue;
                                }
                                // Condition values are compared as strings, for example order_uid
                                // = "A1" on the dependent table.
                                lwhere.Add(new WhereNode(sCur, WhereNode.EColumnOperation.Equals, tCur, i_dicCond[sValTemp].ToString()));
                            }
                            if (bFail == false)
                            {
                                // All column conditions are ANDed into one select against the
                                // dependent table.
                                var objCommand = Command.SetupSelectCmd(oEntity, new WhereNode(WhereNode.ENodeOperation.And, lwhere.ToArray()));
                                var retSet = ArsenalDBMgr.GetInst(objCommand).RunQueryDataSet(objCommand);
                                if (retSet.Total > 0)
                                {
                                    foreach (DataRow rCur in retSet.DATA.Tables[0].Rows)
                                    {
                                        // Only the uid column of each found row is kept; it is
                                        // both the key for the delete and the condition for the
                                        // next recursion level.
                                        Dictionary<string, object> dicTemp = new Dictionary<string, object>
                                        {
                                            {"uid",rCur["uid"] }
                                        };
                                        retVal.Add(Tuple.Create(tCur, dicTemp));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Auth(false) marks this action as not requiring authentication. It replies with a success
        /// message carrying "Reach." and the server's local time in the current culture's default
        /// format.
        /// </summary>
        [Auth(false)]
        public static CResponseMessage Action(CRequestMessage i_crm)
        {
            return new CSuccessResponseMessage("Reach." + DateTime.Now.ToString(), i_crm);
        }
        /// <summary>
        /// Repairs reference data in one batch. It adds a reserve_space column to report APIs that
        /// lack one, adds missing settings and translations, removes the parameters of the
        /// system_flag catalog and adds missing parameters, then refreshes the SYSTEM_LAUNCH
        /// setting. Returns null or an error code.
        /// </summary>
        public string Fix()
        {
            string sError = null;
            // 檢查欄位
            {
                QueryJsonElementCollection qjcColumns = new QueryJsonElementCollection();

                QueryJsonElement f = qjcColumns.GetInst();
                f.table = "EnterprizeV4.tb_rpt_apicolumn";
                f.displaycols = new List<string>
                        {
                            "api_uid"
                           , "name"
                        };
                qjcColumns.Add(f);

                Command cmd;
                // The error text from building the join is kept in sError. It is returned at the
                // end unless the query itself fails, in which case the command's LastErrorCode is
                // returned early and nothing is written.
                sError = DBService.MakeSelectJoinByBlocks(qjcColumns, out cmd);
                ArsenalInterface oInter = ArsenalDBMgr.GetInst(cmd, this.GetDefaultSystemColumnInfo());
                var logs = oInter.RunQueryList<tb_rpt_apicolumn>(cmd);
                if (cmd.IsSuccess == false)
                {
                    sError = cmd.LastErrorCode;
                    return sError;
                }

                // Maps each api_uid to whether any of its columns is named reserve_space. For
                // example, an API with columns "name" and "reserve_space" maps to true, and an API
                // with only "name" maps to false and gets an insert below.
                Dictionary<string, bool> dicColumnReserveColumn = new Dictionary<string, bool>();
                string sSpecialColumnName = "reserve_space";
                logs.ForEach(f =>
                {
                    if (!dicColumnReserveColumn.ContainsKey(f.api_uid))
                    {
                        dicColumnReserveColumn.Add(f.api_uid, false);
                    }
                    if (f.name == sSpecialColumnName)
                    {
                        dicColumnReserveColumn[f.api_uid] = true;
                    }
                });

                // 需要補的資料
                List<Command> lCmds = new List<Command>();
                // 欄位的補值
                foreach (var kCur in dicColumnReserveColumn)
                {
                    if (kCur.Value == false)
                    {
                        // The added column gets fixed type, remark and default translation values.
                        lCmds.Add(Command.SetupInsertCmd(new tb_rpt_apicolumn
                        {
                            api_uid = kCur.Key,
                            name = sSpecialColumnName,
                            column_type = "nvarchar(100)",
                            remark = "Space",
                            trans_default = "備註"
                        }));
                    }
                }

                var dtTemp = DateTime.Now.Date;
                // Each tuple is (setting name, key_value, status_flag, system_flag). The two
                // *_LASTTIME values are set to the start of yesterday, formatted in the current
                // culture.
                var arrChecks = new List<Tuple<string, string, int, int>>
                {
                    new Tuple<string, string, int, int>("SYSTEMERROR_MAIL", "", 1, 0),
                    new Tuple<string, string, int, int>("REPORTLOG_MAILLIST", "", 1, 0),
                    new Tuple<string, string, int, int>("REPORTLOG_ACTIVETIME", "8:10", 1, 0),
                    new Tuple<string, string, int, int>("ADINTELOG_MAILLIST", "", 1, 0),
                    new Tuple<string, string, int, int>("ADINTELOG_ACTIVETIME", "8:20", 1, 0),
                    new Tuple<string, string, int, int>("RPTLOGMAIL_LASTTIME", dtTemp.AddDays(-1).ToString(CultureInfo.CurrentCulture), 1, 2),
                    new Tuple<string, string, int, int>("ADINTEMAIL_LASTTIME", dtTemp.AddDays(-1).ToString(CultureInfo.CurrentCulture), 1, 2),
                    new Tuple<string, string, int, int>("SYSTEM_LAUNCH", DateTime.Now.ToString(CultureInfo.CurrentCulture), 1, 2),
                };
                
                // Helpers queue commands here only when they report no error. Every helper reads
                // the database as it stands before any queued command runs, because nothing
                // executes until RunEditCmds at the end. After the setting inserts, an update
                // command is queued that sets SYSTEM_LAUNCH's key_value to now, so a newly
                // inserted SYSTEM_LAUNCH row is also updated in the same batch.
                if (CheckAndInserSetting(arrChecks, out var lcInserCmd)==null)
                {
                    if (lcInserCmd.Any())
                    {
                        lCmds.AddRange(lcInserCmd);
                    }
                }

               //更新時間戳
                lCmds.Add(Command.SetupUpdateCmd(new tb_sys_system_setting
                {
                    key_value = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                }, new tb_sys_system_setting
                {
                    
                    name= "SYSTEM_LAUNCH"
                }));
                // Each tuple is (language, translation key, text). Only pairs whose language and
                // key are not already stored are inserted; existing texts are left unchanged.
                var arrCheckTrans = new List<Tuple<string, string,string>>
                {
                    new Tuple<string, string,string>("zh-Hant","rpt.testmail","測試Mail"),
                    new Tuple<string, string,string>("zh-Hant","msg.rpt.no.outputcolumn","沒有輸出欄位"),
                    new Tuple<string, string,string>("zh-Hant","rpt.operation_type_inlike","模糊包含"),
                    new Tuple<string, string,string>("zh-Hant","rpt.operation_type_not_inlike","模糊不包含"),
                    new Tuple<string, string,string>("zh-Hant","menu.departmentauditreport.maintain","科室自主稽核維護"),
                    new Tuple<string, string,string>("zh-Hant","menu.auditreport.maintain","稽核總表維護"),
                    new Tuple<string, string, string>("zh-Hant", "rpt.refresh_apicolumn", "更新API欄位"),
                    new Tuple<string, string, string>("zh-Hant", "common.sendmail.success", "郵件發送成功"),
                    new Tuple<string, string, string>("zh-Hant", "common.timerange_day", "一天"),
                    new Tuple<string, string, string>("zh-Hant", "common.timerange_week", "一週"),
                    new Tuple<string, string, string>("zh-Hant", "common.timerange_month", "一月"),
                    new Tuple<string, string, string>("zh-Hant", "common.timerange_customize", "自選"),
                    new Tuple<string, string, string>("zh-Hant", "common.timerange", "時間區間"),
                    new Tuple<string, string, string>("zh-Hant", "rpt.timerange_start", "預期開始00:00"),
                    new Tuple<string, string, string>("zh-Hant", "rpt.timerange_end", "預期結束23:59"),
                    new Tuple<string, string, string>("zh-Hant", "system_flag.nonsystem", "客製值"),
                    new Tuple<string, string, string>("zh-Hant", "system_flag.system", "系統值"),
                    new Tuple<string, string, string>("zh-Hant", "system_flag.runtime", "執行變數"),
                };
                if (CheckAndInserTrans(arrCheckTrans, out var lcInserCmdTrans) == null)
                {
                    if (lcInserCmdTrans.Any())
                    {
                        lCmds.AddRange(lcInserCmdTrans);
                    }
                }

                // system_flag 需要移除參數
                if (TruncParam(new List<string>() { "system_flag" }, out var lcDelCmdParam) == null)
                {
                    // The delete commands for the system_flag catalog's parameters are queued
                    // before the parameter inserts built next.
                    lCmds.AddRange(lcDelCmdParam);
                }

                // Each tuple is (catalog name, parameter name, param_value, seq). Catalogs listed
                // here that do not exist yet are created in the same batch.
                var nowchecks = new List<Tuple<string, string, string,int>>(new[]
                {
                    new Tuple<string, string, string,int>("success_flag","success_flag.fail","0",0),
                    new Tuple<string, string, string, int>("rpt.operation_type", "rpt.operation_type_inlike", "inlike",6),
                    new Tuple<string, string, string, int>("rpt.operation_type", "rpt.operation_type_not_inlike", "notinlike",7),
                    new Tuple<string, string, string, int>("common.timerange", "common.timerange_day", "day", 0),
                    new Tuple<string, string, string, int>("common.timerange", "common.timerange_week", "week", 1),
                    new Tuple<string, string, string, int>("common.timerange", "common.timerange_month", "month", 2),
                    new Tuple<string, string, string, int>("common.timerange", "common.timerange_customize", "customize", 3),
                    new Tuple<string, string, string, int>("system_flag", "system_flag.nonsystem", "0",0),
                    new Tuple<string, string, string, int>("system_flag", "system_flag.system", "1",0),
                    new Tuple<string, string, string, int>("system_flag", "system_flag.runtime", "2",0),
                });

                // Catalog inserts come before the parameter inserts in the returned list, so new
                // parameters can refer to the new catalog uid.
                if (CheckAndInserParam(nowchecks, out var lcInserCmdParam) == null)
                {
                    if (lcInserCmdParam.Any())
                    {
                        lCmds.AddRange(lcInserCmdParam);
                    }
                }

                // All queued inserts, updates and deletes run through the interface created for
                // the report-column query, in the order they were added.
                if (lCmds.Any())
                {
                    oInter.RunEditCmds(lCmds);
                }
            }



            return sError;

        }

        /// <summary>
        /// Loads all system settings and queues an insert for each tuple whose name is not found. A
        /// setting that already exists is left as is, even if its value differs. The returned error
        /// is always null, and a null ltChecks gives an empty list.
        /// </summary>
        public string CheckAndInserSetting(List<Tuple<string, string, int, int>> ltChecks, out List<Command> o_lcCmds)
        {
            string sError = null;
            List<Command> retVal = null;
            tb_sys_system_setting oEntity = new tb_sys_system_setting();
            oEntity.SetDirty("name");
            Command cmdAny = Command.SetupSelectCmd(oEntity);
            var logs = ArsenalDBMgr.GetInst(cmdAny, this.GetDefaultSystemColumnInfo()).RunQueryList<tb_sys_system_setting>(cmdAny);
            List<Command> retValTemp = new List<Command>();
            if (ltChecks != null)
            {
                foreach (Tuple<string, string, int, int> sCur in ltChecks)
                {
                    // Matching is by exact, case-sensitive name only.
                    if (logs.FirstOrDefault(f => f.name == sCur.Item1) == null)
                    {
                        var oTemp = new tb_sys_system_setting() { name = sCur.Item1, key_value = sCur.Item2, status_flag = sCur.Item3, system_flag = sCur.Item4 };
                        retValTemp.Add(Command.SetupInsertCmd(oTemp));
                    }
                }
            }

            retVal = retValTemp;
            o_lcCmds = retVal;
            return sError;
        }
        /// <summary>
        /// For each catalog name that exists, queues a delete of the tb_sys_param rows whose
        /// paramcatalog equals that catalog's uid. Unknown names are skipped, and the returned
        /// error is always null.
        /// </summary>
        public string TruncParam(List<string> ltChecks, out List<Command> o_lcCmds)
        {
            string sError = null;
            List<Command> retVal = null;
            var oEntity = new tb_sys_paramcatalog();
            oEntity.SetDirty("name", "uid");
            Command cmdAny = Command.SetupSelectCmd(oEntity);
            var logs = ArsenalDBMgr.GetInst(cmdAny, this.GetDefaultSystemColumnInfo()).RunQueryList<tb_sys_paramcatalog>(cmdAny);
            var retValTemp = new List<Command>();
            if (ltChecks != null)
            {
                foreach (var sCur in ltChecks)
                {
                    var oTemp = logs.FirstOrDefault(f => f.name == sCur);
                    if (oTemp != null)
                    {
                        // The delete entity sets only paramcatalog, so the command targets the
                        // parameters by catalog uid and leaves the catalog row itself in place.
                        retValTemp.Add(Command.SetupDeleteCmd(new tb_sys_param() { paramcatalog = oTemp.uid }));
                    }
                }
            }

            retVal = retValTemp;
            o_lcCmds = retVal;
            return sError;
        }

        /// <summary>
        /// Loads all parameters and catalogs once, then for each tuple makes sure the catalog
        /// exists and the parameter exists under it. The returned error is always null.
        /// </summary>
        public string CheckAndInserParam(List<Tuple<string, string, string,int>> ltChecks, out List<Command> o_lcCmds)
        {
            string sError = null;
            List<Command> retVal = null;
            {
                var oEntity = new tb_sys_param();
                oEntity.SetDirty("name", "uid");
                var cmdAny = Command.SetupSelectCmd(oEntity);
                var oInter = ArsenalDBMgr.GetInst(cmdAny, this.GetDefaultSystemColumnInfo());
                var logs = oInter.RunQueryList<tb_sys_param>(cmdAny);

                var oEntityCategory = new tb_sys_paramcatalog();
                oEntityCategory.SetDirty("name", "uid");
                var cmdAnyCategory = Command.SetupSelectCmd(oEntityCategory);

                // The catalog query reuses the interface obtained for the parameter query.
                var logsCategory = oInter.RunQueryList<tb_sys_paramcatalog>(cmdAnyCategory);

                var retValTemp = new List<Command>();
                var dicCateGoryName2Uid = new Dictionary<string, string>();
                if (ltChecks != null)
                {
                    foreach (var sCur in ltChecks)
                    {
                        // 檢視類別是否存在
                        if (!dicCateGoryName2Uid.ContainsKey(sCur.Item1))
                        {
                            // The name-to-uid cache is filled the first time a catalog name is
                            // seen, so later tuples of the same catalog skip this lookup and do
                            // not create a second catalog.
                            var oCategory = logsCategory.FirstOrDefault(f => f.name == sCur.Item1);
                            if (oCategory == null)
                            {
                                // A new catalog gets a fresh Guid uid. Parameters from the earlier
                                // query cannot carry that uid, so every parameter of a new catalog
                                // is inserted.
                                var categoryUid = Guid.NewGuid().ToString();
                                var oParamCategory = new tb_sys_paramcatalog() { uid = categoryUid, name = sCur.Item1, status_flag = 1, system_flag = 0 };
                                dicCateGoryName2Uid.Add(sCur.Item1, categoryUid);
                                retValTemp.Add(Command.SetupInsertCmd(oParamCategory));
                            }
                            else
                            {
                                // The key here is the stored catalog name, which equals sCur.Item1
                                // because the lookup matched on it.
                                dicCateGoryName2Uid.Add(oCategory.name, oCategory.uid);
                            }
                        }

                        // A parameter counts as present only when both its name and its catalog
                        // uid match. When it is missing, a delete by name and catalog is queued
                        // ahead of the insert.
                        if (logs.FirstOrDefault(f => f.name == sCur.Item2 && f.paramcatalog == dicCateGoryName2Uid[sCur.Item1]) == null)
                        {

                            // 刪掉再新增
                            retValTemp.Add(Command.SetupDeleteCmd(new tb_sys_param() { name = sCur.Item2, paramcatalog = dicCateGoryName2Uid[sCur.Item1] }));
                            // seq comes from the tuple's fourth item; status_flag is set to 1 and
                            // system_flag to 0 for every added parameter.
                            var oParam = new tb_sys_param()
                            {
                                name = sCur.Item2,
                                paramcatalog = dicCateGoryName2Uid[sCur.Item1],
                                param_value = sCur.Item3,
                                status_flag = 1,
                                system_flag = 0,
                                seq = sCur.Item4
                            };
                            retValTemp.Add(Command.SetupInsertCmd(oParam));
                        }
                    }
                }

                retVal = retValTemp;
            }

            o_lcCmds = retVal;
            return sError;
        }
        /// <summary>
        /// Queues an insert for each (language, key, text) tuple missing from tb_sys_translation. A
        /// null list returns the error key msg.param_not_expected with a null command list, and Fix
        /// then skips it.
        /// </summary>
        public string CheckAndInserTrans(List<Tuple<string,string,string>> ltChecks, out List<Command> o_lcCmds)
        {
            string sError = null;
            List<Command> retVal = null;
            if (ltChecks == null)
            {
                sError = "msg.param_not_expected";

            }
            else
            {
                tb_sys_translation oEntity = new tb_sys_translation();
                oEntity.SetDirty("name", "language");
                Command cmdAny = Command.SetupSelectCmd(oEntity);
                var logs = ArsenalDBMgr.GetInst(cmdAny, this.GetDefaultSystemColumnInfo()).RunQueryList<tb_sys_translation>(cmdAny);
                var retValTemp = new List<Command>();
                foreach (Tuple<string,string,string> sCur in ltChecks)
                {
                    // A translation matches only when both language and name are equal. The same
                    // key in another language does not count, so it is inserted.
                    if(logs.FirstOrDefault(f=>f.language == sCur.Item1 && f.name == sCur.Item2) == null)
                    {
                        var oTemp = new tb_sys_translation() { language = sCur.Item1,name = sCur.Item2, trans = sCur.Item3 };
                        retValTemp.Add(Command.SetupInsertCmd(oTemp));
                    }
                }

                retVal = retValTemp;
            }
            o_lcCmds = retVal;
            return sError;
        }

        /// <summary>
        /// Runs a fixed SQL query that lists each program action with its program and module names
        /// and sequence numbers. Rows are ordered by module seq, then program seq, then action
        /// sequence, and returned as a raw data set.
        /// </summary>
        public QueryDataSet Test()
        {
            string sql = "SELECT a.[uid]\r\n      ,a.[program_uid]\r\n      ,a.[action_name]\r\n      ,a.[sequence]\r\n      ,a.[status_flag]      \r\n\t  ,b.name as program_name\r\n\t  ,b.module_uid\r\n\t  ,b.seq as program_seq\r\n\t  ,c.name as module_name\r\n\t  ,c.parent as parent_module_uid\r\n\t  ,c.seq as module_seq\r\n  FROM [OPMS2].[dbo].[tb_sys_program2action] a \r\n  LEFT join [OPMS2].[dbo].[tb_sys_program] b on a.program_uid = b.uid\r\n  LEFT join [OPMS2].[dbo].[tb_sys_module] c on b.module_uid = c.uid\r\n  order by c.seq, b.seq, a.sequence";
            // The command is built from the SQL text wrapped in an MSSQL template and tied to the
            // tb_sys_program2action type. Unlike the edit paths, its interface is obtained without
            // the default system column info.
            Command cmd = Command.SetupDirectCmd(new MSSQL_SQLTemplate(sql), typeof(tb_sys_program2action));
            ArsenalInterface objInter = ArsenalDBMgr.GetInst(cmd);
            return objInter.RunQueryDataSet(cmd);
        }
    }
}

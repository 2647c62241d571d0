/*
 * Builds insert, update and delete commands for detail rows and adds commands that refresh
 * update_date, update_user_uid and update_org_uid on the master rows they belong to. The
 * constructor plugs the detail generators into the base class delegates. Each detail generator
 * passes a base single-row generator to _EditDetailCommandGeneratorDefault, which runs it first
 * and then calls getMasterUpdate. getMasterUpdate reads master uids straight from "data" rows, and
 * for "wheredata" rows it finds them by joining the detail uids to the master table. On success
 * the detail commands come before the master updates, and any error code leaves the output list
 * empty.
 */
using Newtonsoft.Json.Linq;
using OT.COM.ArsenalDB;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CounsellorBL
{
    public abstract class DetailDataTableTemplate<TEntityDtl, TEntityMst> : ModelDataTemplate<TEntityDtl> where TEntityDtl : EntityBase, new()
                                                                                                          where TEntityMst : EntityBase, new()
    {
        /// <summary>
        /// Name of the detail column that stores the master's uid, read by both the default join
        /// condition and fetchMasterUIDFromCommand.
        /// </summary>
        protected abstract string DetailColumnNameToMasterUID { get; }

        /// <summary>
        /// 可複寫, 決定明細跟主表會依照什麼執行join
        /// </summary>
        protected virtual Dictionary<string, string> generateMasterDetailJoinCondition()
        {
            // Pairs the detail's master-uid column with the master's "uid" column, and
            // getMasterUpdate uses this pair as the detail block's joincols.
            return new Dictionary<string, string> { { DetailColumnNameToMasterUID, "uid" } };
        }

        /// <summary>
        /// 不論update, insert, delete, 只要有取得到主表的uid, 都會將其更新update_date
        /// </summary>
        protected virtual string fetchMasterUIDFromCommand(Dictionary<string, object> i_dicData)
        {
            // Null when the row lacks the master column or holds no value in it, so that row adds no
            // master update.
            string sMstUID = null;
            if (i_dicData != null &&
                i_dicData.ContainsKey(DetailColumnNameToMasterUID))
            {
                // A key that is present but holds null also gives null here, so that row is
                // skipped instead of adding an empty uid.
                sMstUID = i_dicData[DetailColumnNameToMasterUID]?.ToString();
            }
            return sMstUID;
        }

        protected DetailDataTableTemplate() : base()
        {
            // Only create, update and delete are swapped for detail versions that also touch the
            // master, while read and copy keep the plain defaults.
            this.dgCreateCommandGenerator = createDetailCommandGeneratorDefault;
            this.dgReadCommandGenerator = readCommandGeneratorDefault;
            this.dgUpdateCommandGenerator = updateDetailCommandGeneratorDefault;
            this.dgDeleteCommandGenerator = deleteDetailCommandGeneratorDefault;
            this.dgCopyCommandGenerator = copyCommandGeneratorDefault;
        }

        /// <summary>
        /// 產生主表更新update_date的指令
        /// </summary>
        protected string getMasterUpdate(JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds)
        {
            // Null means success, and _EditDetailCommandGeneratorDefault checks for exactly that.
            string sErrcode = null;
            List<Command> lCmds = new List<Command>();
            if (i_jaData == null)
            {
                o_lcCmds = lCmds;
                return "msg.param_not_expected";
            }

            // Detail uids from wheredata rows that still need a query to find their master.
            List<string> lsUIDCollection = new List<string>();
            // Master uids to stamp, and duplicates are kept, so two data rows both pointing at
            // master "M1" produce two update commands for M1.
            List<string> lsMasterColumnUID = new List<string>();
            foreach (JToken jTokenRow in i_jaData)
            {
                Dictionary<string, object> dicRow = jTokenRow.ToObject<Dictionary<string, object>>();
                // wheredata is checked first, so a row carrying both keys takes the lookup path
                // and its data part is not read.
                if (dicRow.ContainsKey("wheredata"))
                {
                    Dictionary<string, object> dicWhere = (dicRow["wheredata"] as JToken).ToObject<Dictionary<string, object>>();
                    if (!dicWhere.ContainsKey("uid"))
                    {
                        // A wheredata row without uid stops the scan; the error code is returned
                        // and no detail uid is looked up.
                        sErrcode = "msg.param_not_expected";
                        break;
                    }
                    lsUIDCollection.Add(dicWhere["uid"].ToString());
                }
                else if (dicRow.ContainsKey("data"))
                {
                    Dictionary<string, object> dicData = (dicRow["data"] as JToken).ToObject<Dictionary<string, object>>();
                    if (dicData != null)
                    {
                        string sMstUID = fetchMasterUIDFromCommand(dicData);
                        if (sMstUID != null)
                        {
                            lsMasterColumnUID.Add(sMstUID);
                        }
                    }
                }
            }

            // 一次所有可能的WHERE條件
            if (sErrcode == null && lsUIDCollection.Any())//delete, update
            {
                // One IN filter covers every collected detail uid, so a single query resolves all
                // of their masters.
                WhereNode node = new WhereNode("uid", WhereNode.EColumnOperation.IN, typeof(TEntityDtl), lsUIDCollection.ToArray());
                QueryJsonElementCollection qjc = new QueryJsonElementCollection();
                QueryJsonElement qjeMaster = qjc.GetInst();
                // The table name comes from the entity type's static TABLENAME field, read by
                // reflection.
                qjeMaster.table = typeof(TEntityMst).GetField("TABLENAME").GetValue(null).ToString();
                qjeMaster.displaycols = new List<string> { "uid" };
                // Distinct master uids, so several detail rows under the same master give that
                // master only one result here.
                qjeMaster.isdistinct = true;
                qjc.Add(qjeMaster);
                QueryJsonElement qjeDetail = qjc.GetInst();
                qjeDetail.table = typeof(TEntityDtl).GetField("TABLENAME").GetValue(null).ToString();
                qjeDetail.jointype = "RIGHT JOIN";
                qjeDetail.jointable = qjeMaster;
                qjeDetail.joincols = generateMasterDetailJoinCondition();
                qjeDetail.wherecols = node;
                qjc.Add(qjeDetail);
                // If building the select fails, the method returns that error with an empty
                // command list.
                sErrcode = DBService.MakeSelectJoinByBlocks(qjc, out Command cmd);
                if (sErrcode != null)
                {
                    o_lcCmds = lCmds;
                    return sErrcode;
                }
                // Masters found by the query are appended after any uids taken from data rows.
                ArsenalDBMgr.GetInst(cmd).RunQueryList<TEntityMst>(cmd).ForEach(a =>
                {
                    lsMasterColumnUID.Add(a.GetValue("uid").ToString());
                });
            }

            //更新update_date
            DateTime dtNow = DateTime.Now;
            lsMasterColumnUID.ForEach(sMstUID =>
            {
                TEntityMst entityData = new TEntityMst();//update cols
                entityData.SetValue("update_date", dtNow);
                entityData.SetValue("update_user_uid", i_sSessionUser.update_user_uid);
                entityData.SetValue("update_org_uid", i_sSessionUser.update_org_uid);

                TEntityMst entityWhere = new TEntityMst { }; //where cols
                // The where entity sets only uid, so each command updates exactly one master row.
                entityWhere.SetValue("uid", sMstUID);

                lCmds.Add(Command.SetupUpdateCmd(entityData, entityWhere));
            });
            o_lcCmds = lCmds;
            return sErrcode;
        }

        private string _EditDetailCommandGeneratorDefault(DBService.DG_GenerateEditCommand i_dgEditor, CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
        {
            List<Command> lcCmds = new List<Command>();
            // The detail commands are built first, and master updates are attempted only when that
            // succeeds.
            string sErrcode = i_dgEditor(i_crmInput, i_jaData, i_sSessionUser, out List<Command> lcDetailCmds, i_saQryContainKeys);
            if (sErrcode == null)
            {
                sErrcode = getMasterUpdate(i_jaData, i_sSessionUser, out List<Command> lcMasterUpdateCmds);
                if (sErrcode == null)
                {
                    // Detail commands go first, then the master update_date commands.
                    lcCmds.AddRange(lcDetailCmds);
                    lcCmds.AddRange(lcMasterUpdateCmds);
                }
            }
            o_lcCmds = lcCmds;
            return sErrcode;
        }

        protected string createDetailCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
        {
            // Insert rows carry "data", so master uids are read straight from the detail's master
            // column.
            return _EditDetailCommandGeneratorDefault(createSingleCommandGeneratorDefault, i_crmInput, i_jaData, i_sSessionUser, out o_lcCmds, i_saQryContainKeys);
        }

        protected string updateDetailCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
        {
            // Update rows that carry wheredata have their masters looked up through the detail
            // uid.
            return _EditDetailCommandGeneratorDefault(updateSingleCommandGeneratorDefault, i_crmInput, i_jaData, i_sSessionUser, out o_lcCmds, i_saQryContainKeys);
        }

        protected string deleteDetailCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
        {
            // Delete rows identify details by wheredata uid, so their masters are looked up before
            // the detail rows are removed.
            return _EditDetailCommandGeneratorDefault(deleteSingleCommandGeneratorDefault, i_crmInput, i_jaData, i_sSessionUser, out o_lcCmds, i_saQryContainKeys);
        }
    }
}

/*
 * Looks up one upload-log record by its uid string through an ArsenalDB select. It hands the
 * record back together with an error-code string that is null on success.
 */
using CounsellorBL.BLStructure;
using CounsellorBL.Common;
using OT.COM.ArsenalDB;
using SoldierData.EnterprizeV4;

namespace CounsellorBL.Helper
{
    /// <summary>
    /// 提供
    /// </summary>
    public class DownloadHelper : DBService
    {
        public override string MainTable
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// 以Guid.ToString()格式去搜尋是否已經上傳好此檔案
        /// </summary>
        /// <param name="i_sFileUID"></param>
        /// <param name="o_ulRes"></param>
        /// <returns>如果找到就成功，成功在o_ulRes輸出，否則傳回錯誤字串Id</returns>
        public static string GetFilePathByID(string i_sFileUID, out tb_sys_uploadlog o_ulRes)
        {
            string reErrStr = null;
            tb_sys_uploadlog ulReIns = null;
            // 初始entity的base值
            tb_sys_uploadlog ulQueryCondition = new tb_sys_uploadlog();
            ulQueryCondition.SetFullDirtyEx(EntityBaseExtension.EColumnFilter.ES_NO_SYSTEMCOLUMN);
            // 要比對的值
            tb_sys_uploadlog ulQueryValues = new tb_sys_uploadlog()
            {
                uid = i_sFileUID
            };
            Command cmd = Command.SetupSelectCmd(typeof(tb_sys_uploadlog), ulQueryCondition, ulQueryValues);
            // On success the list holds the rows matching the uid. Only the first is returned, so
            // duplicate uids yield whichever row the query lists first.
            var dtbData = ArsenalDBMgr.GetInst(cmd).RunQueryList<tb_sys_uploadlog>(cmd);
            // The command's own error code takes priority. An empty result gives
            // msg.param_not_expected. Only otherwise is a record output, and o_ulRes stays null in
            // both error cases.
            if (!cmd.IsSuccess)
            {
                reErrStr = cmd.LastErrorCode;
            }
            else if (dtbData.Count == 0)
            {
                reErrStr = "msg.param_not_expected";
            }
            else
            {
                ulReIns = dtbData[0];
            }
            o_ulRes = ulReIns;
            return reErrStr;
        }
    }
}

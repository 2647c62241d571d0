/*
 * Reads a system setting row by name and resolves upload and temp folder paths from the
 * UPLOAD_PATH and TEMP_PATH settings. GetSetting returns the command's error message, which
 * callers here treat as success when null.
 */
using System.Linq;
using CounsellorBL.Common;
using OT.COM.ArsenalDB;
using SoldierData.EnterprizeV4;

namespace CounsellorBL.Helper
{
    public static class SystemSettingHelper
    {
        public enum EPath
        {
            EP_FILE
            , EP_FILETMP
        }

        public static string GetSetting(string i_sID, out tb_sys_system_setting i_sResult)
        {
            string sResult = null;
            tb_sys_system_setting tb = null;
            // A null id skips the query and yields null with no row.
            if (i_sID != null)
            {
                var eb = new tb_sys_system_setting();
                eb.SetFullDirtyEx(EntityBaseExtension.EColumnFilter.ES_NO_SYSTEMCOLUMN);
                var where = new tb_sys_system_setting {name = i_sID};

                var cmd_select = Command.SetupSelectCmd(typeof(tb_sys_system_setting), eb, where);
                var lpResult = ArsenalDBMgr.GetInst(cmd_select).RunQueryList<tb_sys_system_setting>(cmd_select);
                // Only the first row is used when several share the name; none leaves the out
                // value null.
                if (lpResult != null && lpResult.Any())
                {
                    tb = lpResult[0];
                }

                sResult = cmd_select.LastErrorMsg;
            }

            i_sResult = tb;
            return sResult;
        }

        public static string FileFolder(EPath i_epType)
        {
            string sResult = null;
            string sKey = EPath.EP_FILE == i_epType ? "UPLOAD_PATH" : "TEMP_PATH";
            // Any failure or missing row gives null.
            if (null == GetSetting(sKey, out var tbResult))
            {
                sResult = tbResult?.key_value;
            }

            return sResult;
        }
    }
}

/*
 * Calls SetFullDirty on an entity with one of four fixed column-name lists chosen by an enum, so
 * callers pick a preset instead of spelling out names. A null entity is ignored.
 */
using OT.COM.ArsenalDB;

namespace CounsellorBL.Common
{
    public static class EntityBaseExtension
    {
        private static readonly string[] saNo = { };

        /// <summary>
        /// Leaves the update columns and status_flag in, unlike saNoSystemColumn.
        /// </summary>
        private static readonly string[] saNoCreate =
        {
            "create_date"
            ,"create_org_uid"
            ,"create_user_uid"
            ,"system_flag"
        };
        private static readonly string[] saNoSystemColumn = 
        {
             "create_date"
            ,"create_org_uid"
            ,"create_user_uid"
            ,"update_date"
            ,"update_org_uid"
            ,"update_user_uid"
            ,"status_flag"
            ,"system_flag"
        };
        /// <summary>
        /// Same as saNoSystemColumn plus uid.
        /// </summary>
        private static readonly string[] saNoSystemColumnNoUid =
        {
             "create_date"
            ,"create_org_uid"
            ,"create_user_uid"
            ,"update_date"
            ,"update_org_uid"
            ,"update_user_uid"
            ,"status_flag"
            ,"system_flag"
            ,"uid"
        };

        public enum EColumnFilter
        {
            ES_NO
            , ES_NO_CREATE
            , ES_NO_SYSTEMCOLUMN
            , ES_NO_SYSTEMCOLUMN_NO_UID
        };

        /// <summary>
        /// ES_NO_CREATE selects four names, ES_NO_SYSTEMCOLUMN eight and ES_NO_SYSTEMCOLUMN_NO_UID
        /// nine.
        /// </summary>
        public static void SetFullDirtyEx(this EntityBase i_eb, EColumnFilter i_ecf)
        {
            string[] saExclude;
            switch (i_ecf)
            {
                case EColumnFilter.ES_NO_CREATE:
                    saExclude = saNoCreate;
                    break;
                case EColumnFilter.ES_NO_SYSTEMCOLUMN:
                    saExclude = saNoSystemColumn;
                    break;
                case EColumnFilter.ES_NO_SYSTEMCOLUMN_NO_UID:
                    saExclude = saNoSystemColumnNoUid;
                    break;
                // Covers ES_NO and any value cast from an undefined integer, both getting the
                // empty list.
                default:
                    saExclude = saNo;
                    break;
            }

            i_eb?.SetFullDirty(saExclude);
        }
    }
}

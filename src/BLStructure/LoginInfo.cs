/*
 * Plain data holders for a login's user and role ids, a privilege tree node, and an uploaded
 * file's path, metadata, name and id.
 */
namespace CounsellorBL.BLStructure
{
    public class LoginInfo
    {
        public string user_id { get; set; }
        public string role_id { get; set; }
    }

    public class PrvilegeInfo
    {
        /// <summary>
        /// Sets ID and PARENTID to "-1", CONTENT to empty and BTN_LOG_FLAG to "N"; NAME and
        /// PRIVILEGETYPE stay null, SORT 0 and ISLEAF false.
        /// </summary>
        public PrvilegeInfo()
        {
            PARENTID = "-1";
            ID = "-1";
            CONTENT = "";
            BTN_LOG_FLAG = "N";
        }

        public string ID { get; set; }
        public string NAME { get; set; }

        public string CONTENT { get; set; }

        public string PRIVILEGETYPE { get; set; }

        public int SORT { get; set; }
        public string PARENTID { get; set; }
        public bool ISLEAF { get; set; }
        public string BTN_LOG_FLAG { get; set; }
    }

    public class UploadFiles
    {
        public string FilePath { get; set; }
        public string FileMeta { get; set; }
        public string UploadName { get; set; }
        public string FileId { get; set; }
    }
}

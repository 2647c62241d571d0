/*
 * Uses the default single-table behavior for tb_sys_uploadlog rows.
 */
using SoldierData.EnterprizeV4;

namespace CounsellorBL
{
    public class FileUploadService : SingleDataTableTemplate<tb_sys_uploadlog>
    {
        public FileUploadService()
        {
        }
    }
}

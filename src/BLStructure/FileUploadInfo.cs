/*
 * Pairs an upload root path with a log4net logger.
 */
using log4net;

namespace CounsellorBL.BLStructure
{
    public class FileUploadInfo
    {
        public string RootPath { get; set; }

        public ILog Logger { get; set; }
    }
}

/*
 * Gives each subclass a log4net logger named after its runtime type.
 */
using log4net;

namespace CounsellorBL.Helper
{
    public class HelperBase
    {
        protected ILog Logger{ get;private set; }

        public HelperBase()
        {
            Logger = LogManager.GetLogger(GetType());
        }
    }
}

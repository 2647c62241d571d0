/*
 * Holds one column's name with its old and new values.
 */
namespace CounsellorBL.BLStructure
{
    public class LogItem
    {
        public object olddata { get; set; }

        public object newdata { get; set; }

        public string columnname { get; set; }
    }
}

/*
 * Pairs an e-mail address with a display name.
 */
namespace CounsellorBL.BLStructure
{
    public class MailAccountInfo
    {
        public string EMail { get; set; }
        public string Name { get; set; }
    }
}

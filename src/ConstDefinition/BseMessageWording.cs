/*
 * Holds the message key for a no-matching-account result.
 */
namespace CounsellorBL.ConstDefinition
{
    internal static class BseMessageWording
    {
        public const string NO_MATCHED_ACCOUNT = "bse.no_matched_account";
    }
}

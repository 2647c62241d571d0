/*
 * Carries an error code and message; a result counts as success only while both are null or empty.
 */
namespace CounsellorBL.BLStructure
{
    public class ErrorPack
    {
        public ErrorPack()
        {
        }

        /// <summary>
        /// Uses the code as the message too, so IsSucces is false for any non-empty code.
        /// </summary>
        public ErrorPack(string i_sErrorCode)
        {
            ErrorCode = i_sErrorCode;
            ErrorMsg = i_sErrorCode;
        }

        public ErrorPack(string i_sErrorCode, string i_sErrorMsg)
        {
            ErrorCode = i_sErrorCode;
            ErrorMsg = i_sErrorMsg;
        }

        public string ErrorCode { get; set; }

        public string ErrorMsg { get; set; }

        public bool IsSucces => (string.IsNullOrEmpty(ErrorCode) && string.IsNullOrEmpty(ErrorMsg));
    }
}

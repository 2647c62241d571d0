/*
 * Holds one string key and its string value.
 */
using Microsoft.AspNetCore.Http;

namespace CounsellorBL.BLStructure
{
    public class SystemInfo
    {
        public string item_key { get; set; }

        public string item_value { get; set; }
    }
}

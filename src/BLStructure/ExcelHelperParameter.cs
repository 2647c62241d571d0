/*
 * Bundles what an Excel export needs: query data, file name and path, sheet name, header mappings,
 * and string-keyed translate delegates that turn a raw row dictionary into one value.
 */
using System;
using System.Collections.Generic;
using OT.COM.ArsenalDB;

namespace CounsellorBL.BLStructure
{
    public class ExcelHelperParameter
    {
        public delegate object DE_Translate(Dictionary<string, object> i_dicRawData);

        /// <summary>
        /// Appends the local time as a 14-digit yyyyMMddHHmmss stamp and the .xls extension to the
        /// prefix.
        /// </summary>
        public static string MakeFileName(string i_sPrefix)
        {
            return i_sPrefix + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture) +
                   ".xls";
        }

        public QueryDataSet QueryData { get; set; }

        public string FileName { get; set; }

        public string Path { get; set; }

        public Dictionary<string, DE_Translate> TraslateMap { get; private set; } =
            new Dictionary<string, DE_Translate>();

        public List<Dictionary<string, object>> HeaderMappingData { get; private set; } = new List<Dictionary<string, object>>();
        public string SheetName { get; set; }
    }
}

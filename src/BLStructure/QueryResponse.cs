/*
 * Flattens the first table of a query data set into a list of dictionaries, one per row, for a
 * response. Each row gets an sn counter starting at 1, then any caller-supplied extra values, then
 * every column under its lowercased name with the value converted by type. TotalCount copies the
 * data set's Total, while CurrentCount counts the rows actually converted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CounsellorBL.Helper;
using OT.COM.ArsenalDB;

namespace CounsellorBL.BLStructure
{
    public class QueryResponse
    {
        public long TotalCount { get; set; }

        public long CurrentCount { get; set; }

        public List<Dictionary<string, object>> Records { get; } =
            new List<Dictionary<string, object>>();

        /// <summary>
        /// Extra values are copied into every row; their keys must differ from "sn" and from every
        /// lowercased column name, or Add throws, as it also does for two columns differing only in
        /// case.
        /// </summary>
        public QueryResponse(QueryDataSet i_qdsOriginResult,
            Dictionary<string, object> i_dicAdditionDataForEveryRow = null)
        {
            setup(i_qdsOriginResult, i_dicAdditionDataForEveryRow);
        }

        public QueryResponse()
        {
        }

        protected void setup(QueryDataSet i_qdsOriginResult,
            Dictionary<string, object> i_dicAdditionDataForEveryRow = null)
        {
            // A null set, null DATA or no tables leaves Records empty and both counts at zero.
            if (i_qdsOriginResult != null && i_qdsOriginResult.DATA != null &&
                i_qdsOriginResult.DATA.Tables.Count > 0)
            {
                DataTable dt = i_qdsOriginResult.DATA.Tables[0];
                DataColumnCollection dtColumns = dt.Columns;
                int nSN = 1;
                TotalCount = i_qdsOriginResult.Total;
                CurrentCount = dt.Rows.Count;
                foreach (DataRow dr in dt.Rows)
                {
                    Dictionary<string, object> dicSingleRow
                        = new Dictionary<string, object> {
                            {"sn", nSN }
                        };

                    if (i_dicAdditionDataForEveryRow != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in i_dicAdditionDataForEveryRow)
                        {
                            dicSingleRow.Add(kvp.Key, kvp.Value);
                        }
                    }

                    foreach (DataColumn dc in dtColumns)
                    {
                        object value = dr[dc.ColumnName];
                        string sKey = dc.ColumnName.ToLower(System.Globalization.CultureInfo.CurrentCulture);
                        // Strings lose trailing spaces ("ab  " becomes "ab"), DateTimes become
                        // yyyy-MM-dd HH:mm:ss text, the nine numeric types stay as they are,
                        // DBNull leaves the key out, and anything else, such as a byte or bool, is
                        // stored as its ToString text.
                        if (value is string)
                        {
                            string sValue = value.ToString();
                            dicSingleRow.Add(sKey, sValue.TrimEnd());// 字串需要去尾端空白
                        }
                        else if (value is DateTime)
                        {
                            dicSingleRow.Add(sKey, ((DateTime) value).ToString("yyyy-MM-dd HH:mm:ss",
                                System.Globalization.CultureInfo.CurrentCulture));
                        }
                        else if (TypeCheckerHelper.IsNumeric(value))
                        {
                            dicSingleRow.Add(sKey, value);
                        }
                        else if (!(value is DBNull))
                        {
                            dicSingleRow.Add(sKey, value.ToString());
                        }
                    }

                    Records.Add(dicSingleRow);

                    nSN++;
                }
            }
        }
    }
}

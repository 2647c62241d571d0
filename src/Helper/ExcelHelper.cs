/*
 * Writes query results to .xls workbooks and reads .xls or .xlsx sheets back into DataTables with
 * NPOI, plus two row-comparison helpers. Export builds one sheet per parameter entry, with a
 * header row from the header mapping and one row per record, then saves the whole workbook to one
 * file. Import takes the first row as column names and converts each later cell by its type.
 * AddNewRow and AddOrModifyRow compare two tables, by a caller-supplied comparer or by the uid
 * column.
 */
using CounsellorBL.BLStructure;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using OT.COM.ArsenalDB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CounsellorBL.Helper
{
    public static class ExcelHelper
    {
        /// <summary>
        /// Single-sheet export is the multi-sheet path with a one-element list.
        /// </summary>
        public static bool ExportExcel(ExcelHelperParameter i_pInfo)
        {
            return ExportExcelWithMultSheet(new List<ExcelHelperParameter> { i_pInfo });
        }

        /// <summary>
        /// Returns false only for a null list; any other outcome is true or an exception from NPOI
        /// or file I/O. Path and file name come from the first entry, so later entries only add
        /// sheets to that same file.
        /// </summary>
        public static bool ExportExcelWithMultSheet(List<ExcelHelperParameter> i_lpInfo)
        {
            bool success = false;
            if (i_lpInfo != null)
            {
                string sPath = i_lpInfo[0].Path;
                string sFileName = i_lpInfo[0].FileName;
                // HSSFWorkbook writes the binary .xls format whatever extension FileName carries.
                HSSFWorkbook workbook = new HSSFWorkbook();
                foreach (var ep in i_lpInfo)
                {
                    // The sheet name falls back to the entry's FileName when SheetName is null or
                    // empty. NPOI rejects duplicate sheet names, so two entries with the same
                    // effective name fail here.
                    ISheet sheet = workbook.CreateSheet(string.IsNullOrEmpty(ep.SheetName) ? ep.FileName : ep.SheetName);
                    int iRowIndex = 0;
                    IRow hssfrow = sheet.CreateRow(iRowIndex++);
                    // Records come from wrapping QueryData in QueryResponse, and each record is
                    // indexed by column name below.
                    var qs = new QueryResponse(ep.QueryData, null);
                    var records = qs.Records;
                    List<string> lsColumnName = new List<string>();
                    {
                        // Each header mapping entry gives the record key under name and the header
                        // text under display, so column order follows the mapping order.
                        int iColLenth = ep.HeaderMappingData.Count;
                        for (int i = 0; i < iColLenth; i++)
                        {
                            var hmData = ep.HeaderMappingData[i];
                            lsColumnName.Add(hmData["name"].ToString());
                            hssfrow.CreateCell(i).SetCellValue(hmData["display"].ToString());
                        }
                    }
                    int iColLength = lsColumnName.Count;
                    int dataCount = records.Count;
                    for (int i = 0; i < dataCount; i++)
                    {
                        hssfrow = sheet.CreateRow(iRowIndex++);
                        var recordsPart = records[i];
                        for (int j = 0; j < iColLength; j++)
                        {
                            // A TraslateMap entry for the column replaces the raw value with its
                            // function's result on the whole record, so a computed cell can draw
                            // on several fields.
                            object tmp = ep.TraslateMap.ContainsKey(lsColumnName[j]) ? ep.TraslateMap[lsColumnName[j]](recordsPart) : recordsPart[lsColumnName[j]];
                            // Type checks run in order: bool, DateTime, then the numeric check.
                            // Any other non-null value is written as text, and null becomes an
                            // empty cell.
                            if (tmp is bool)
                            {
                                hssfrow.CreateCell(j).SetCellValue(Convert.ToBoolean(tmp, CultureInfo.CurrentCulture));
                            }
                            else if (tmp is DateTime)
                            {
                                hssfrow.CreateCell(j).SetCellValue(Convert.ToDateTime(tmp, CultureInfo.CurrentCulture));
                            }
                            else if (TypeCheckerHelper.IsNumeric(tmp))
                            {
                                hssfrow.CreateCell(j).SetCellValue(Convert.ToDouble(tmp, CultureInfo.CurrentCulture));
                            }
                            else if (tmp != null)
                            {
                                hssfrow.CreateCell(j).SetCellValue(tmp.ToString());
                            }
                            else
                            {
                                hssfrow.CreateCell(j);
                            }
                        }
                    }
                    for (int i = 0; i < iColLength; i++)
                    {
                        // Autosizing runs after all rows exist, so widths fit the longest value in
                        // each mapped column.
                        sheet.AutoSizeColumn(i);
                    }
                }
                // sPath is resolved against the application base directory and created if absent.
                // FileMode.Create then overwrites any existing file of the same name.
                string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sPath);
                string file = Path.Combine(localPath, sFileName);
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }
                using (var memoryStream = new MemoryStream())
                {
                    using (var fileStream = new FileStream(file, FileMode.Create, FileAccess.Write))
                    {
                        workbook.Write(fileStream);
                    }
                }
                success = true;
            }
            return success;
        }

        /// <summary>
        /// 上傳Excel檔之後將該檔轉成DataTable
        /// Please install NPOI packages
        /// </summary>
        public static DataTable GetDataTableFromExcelFile(string fileName, string i_sSheetName = null)
        {
            FileStream fs = null;

            // Only .xls and .xlsx, in any letter case, are read. Any other extension, or a
            // workbook with no sheets, returns an empty table with no columns.
            DataTable rtnTable = new DataTable();
            try
            {
                // 宣告一個IWorkbook工作簿物件
                IWorkbook wk = null;
                // 使用檔案資訊Stream連結檔案
                fs = File.Open(fileName, FileMode.Open, FileAccess.Read);
                // 依副檔名建立對應xls或者xlsx的IWorkbook物件(interface相同)
                string extension = Path.GetExtension(fileName).ToUpper(CultureInfo.CurrentCulture);
                switch (extension)
                {
                    case ".XLS":
                        {
                            wk = new HSSFWorkbook(fs);
                            break;
                        }
                    case ".XLSX":
                        {
                            wk = new XSSFWorkbook(fs);
                            break;
                        }
                }

                if (wk != null && wk.NumberOfSheets > 0)
                {
                    // 取第一個Sheet表的物件，可透過sheet name(ISheet sheet = wk.GetSheet("sheet1");)來取得
                    var sheetPart = string.IsNullOrEmpty(i_sSheetName) ? wk.GetSheetAt(0) : wk.GetSheet(i_sSheetName);
                    // A sheet name that is not found falls back to the first sheet rather than
                    // failing.
                    if (null == sheetPart)
                    {
                        sheetPart = wk.GetSheetAt(0);
                    }
                    // Headers are always read from row index 0, and each trimmed header cell
                    // becomes a column name. A missing header cell throws, and DataTable rejects
                    // duplicate column names.
                    IRow headerRow = sheetPart.GetRow(0); //表格的第一列，通常是Table的表頭欄位
                    for (int j = headerRow.FirstCellNum; j < headerRow.LastCellNum; j++)
                    {
                        rtnTable.Columns.Add(headerRow.GetCell(j).StringCellValue.Trim());
                    }

                    IRow row = null;
                    DataRow datarow = null;
                    // Data rows start one after FirstRowNum, and rows that NPOI returns as null
                    // are skipped rather than added as empty rows.
                    for (int i = sheetPart.FirstRowNum + 1; i <= sheetPart.LastRowNum; i++)
                    {
                        datarow = rtnTable.NewRow();
                        row = sheetPart.GetRow(i);
                        if (null != row)
                        {
                            // Cells are stored at DataRow index j, and cells at or past the
                            // header's LastCellNum are ignored. For example, with headers in A to
                            // C, a value in column E of a data row is dropped.
                            for (int j = row.FirstCellNum; j < row.LastCellNum && j < headerRow.LastCellNum; j++)
                            {
                                ICell cell = row.GetCell(j);
                                // A missing cell inside the range becomes DBNull.
                                if (null == cell)
                                {
                                    datarow[j] = DBNull.Value;
                                    continue;
                                }
                                var cellType = cell.CellType;
                                switch (cellType)
                                {
                                    // Only formulas whose cached result is a string are supported.
                                    // Any other cached result type aborts the whole import with
                                    // NotImplementedException.
                                    case CellType.Formula:
                                        {
                                            var resultType = row.GetCell(j).CachedFormulaResultType;
                                            if (resultType == CellType.String)
                                            {
                                                datarow[j] = cell.StringCellValue;
                                            }
                                            else
                                            {
                                                throw new NotImplementedException(
                                                    $"No handle row.GetCell(j).CachedFormulaResultType = {resultType}");
                                            }

                                            break;
                                        }
                                    case CellType.Numeric:
                                        {
                                            // Numbers in a date format become DateTime via
                                            // DateCellValue, and other numbers are stored as
                                            // double.
                                            if (DateUtil.IsCellInternalDateFormatted(row.GetCell(j)) || DateUtil.IsCellDateFormatted(row.GetCell(j))) //日期類型
                                            {
                                                datarow[j] = row.GetCell(j).DateCellValue;
                                            }
                                            else //其他數字類型
                                            {
                                                datarow[j] = row.GetCell(j).NumericCellValue;
                                            }
                                            break;
                                        }
                                    case CellType.String: //String类型
                                        {
                                            datarow[j] = row.GetCell(j).ToString();
                                            break;
                                        }
                                    default:
                                        {
                                            // Remaining types such as boolean, blank or error are
                                            // stored as their ToString text with every $ character
                                            // removed.
                                            datarow[j] = row.GetCell(j).ToString().Replace("$", "", StringComparison.OrdinalIgnoreCase);
                                            break;
                                        }
                                }
                            }
                            rtnTable.Rows.Add(datarow);
                        }
                    }
                }
                fs.Close();
            }
            finally
            {
                // Disposal in finally releases the file handle even when a cell conversion throws.
                if (null != fs)
                {
                    fs.Dispose();
                }
            }
            return rtnTable;
        }

        /// <summary>
        /// Returns rows of dt1 with no equal row in dt2 under i_iec. Except is lazy and set-based,
        /// so rows that are equal under the comparer within dt1 appear only once.
        /// </summary>
        public static IEnumerable<DataRow> AddNewRow(DataTable dt1, DataTable dt2, IEqualityComparer<DataRow> i_iec)
        {
            return dt1.AsEnumerable().Except(dt2.AsEnumerable(), i_iec);
        }

        /// <summary>
        /// 傳出新增或是修改
        /// </summary>
        /// <param name="i_dtOld"></param>
        /// <param name="i_dtNew"></param>
        /// <param name="o_ldrAdd"></param>
        /// <param name="o_ldrModify"></param>
        public static void AddOrModifyRow(DataTable i_dtOld, DataTable i_dtNew, out List<DataRow> o_ldrAdd, out List<DataRow> o_ldrModify)
        {
            // Rows of i_dtNew are matched to i_dtOld by the text of their uid column. Unmatched
            // rows go to o_ldrAdd, and a matched row adds one entry to o_ldrModify, at its first
            // differing column, or none if nothing differs.
            List<DataRow> lSave = new List<DataRow>();
            List<DataRow> lAdd = new List<DataRow>();

            var dtOldRows = i_dtOld.AsEnumerable();

            foreach (DataRow drNew in i_dtNew.AsEnumerable())
            {
                // The search is linear over the old rows for every new row, and DBNull uids
                // compare as empty strings.
                DataRow drOld = dtOldRows.FirstOrDefault(f => f["uid"] != null && drNew["uid"] != null && f["uid"].ToString() == drNew["uid"].ToString());
                //進行比對
                if (drOld != null)
                {
                    var cols = drNew.Table.Columns;
                    foreach (DataColumn dataColumn in cols)
                    {
                        if (dataColumn.ColumnName == "uid")
                        {
                            continue;
                        }
                        // When the new value is null but the old one is not, the old row is the
                        // one recorded.
                        if (drNew.IsNull(dataColumn.ColumnName) && !drOld.IsNull(dataColumn.ColumnName))
                        {
                            lSave.Add(drOld);
                            break;
                        }

                        // Values are compared as text, so the number 1 and the string "1" count as
                        // equal. Otherwise the new row is recorded.
                        if (drNew[dataColumn.ColumnName].ToString() != drOld[dataColumn.ColumnName].ToString())
                        {
                            lSave.Add(drNew);
                            break;
                        }
                    }
                    continue;
                }
                lAdd.Add(drNew);
            }

            o_ldrAdd = lAdd;
            o_ldrModify = lSave;
        }
    }
}

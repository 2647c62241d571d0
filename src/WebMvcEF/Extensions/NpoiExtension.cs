/*
 * Helpers for NPOI spreadsheets: they open or create a workbook by file extension, fill the first
 * sheet of a template and save a copy with a timestamp in its name, read and write single cells,
 * and copy, clear or fill blocks of rows. Report loads its template through LoadWorkbook, hands
 * sheet 0 to the caller's delegate, then writes the workbook out. InsertRow, ClearRow and Fill
 * move rows with ShiftRows; InsertRow and ClearRow then rebuild page breaks and merged regions
 * themselves, so the sheet's rows, breaks and merges should agree before a call. Fill can call
 * AutoHeight for each row, and AverageHeight and AutoWidth resize rows and columns afterwards. Row
 * and column indexes are zero-based everywhere except the Cell overload that takes a column
 * letter, whose row is one-based.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace WebMvcEF.Extensions
{
    /// <summary>
    /// Npoi Excel操作类
    /// </summary>
    public static class NpoiExtension
    {
        /// <summary>
        /// 报表生成
        /// </summary>
        /// <param name="templateName">模板名称</param>
        /// <param name="report">模板信息处理函数</param>
        /// <returns>生成文件的相对路径</returns>
        public static string Report(string templateName, Action<ISheet> report)
        {
            // With no delegate the method returns null and loads and writes nothing.
            string result = null;
            if (report != null)
            {
                // The template is looked up under App_Data below the application base directory,
                // and ".xlsx" is always appended, so LoadWorkbook always builds an XSSF workbook
                // here.
                var templatePath = Path.Combine("App_Data", templateName + ".xlsx");
                var workbook = LoadWorkbook(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, templatePath));
                // The output name is the template name plus the local time to the second. Two
                // calls for the same template within one second get the same name, and
                // FileMode.Create replaces the earlier file.
                result = Path.Combine("temp", "uploads", templateName + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.CurrentCulture) + ".xlsx");

                // Only the first sheet is passed, and the delegate edits it in place before the
                // workbook is written.
                report.Invoke(workbook.GetSheetAt(0));

                // The returned path is relative. The file path is the base directory string joined
                // directly to it, and the temp/uploads folder must already exist, because
                // FileStream does not create directories.
                using var fileStream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + result, FileMode.Create, FileAccess.Write);
                workbook.Write(fileStream);
            }
            return result;
        }

        /// <summary>
        /// 创建Excel工作区
        /// </summary>
        /// <param name="type">文件类型</param>
        /// <returns>Excel工作区</returns>
        public static IWorkbook CreateWorkbook(string type)
        {
            // A null type skips normalising and reaches the default arm, which throws.
            if (type != null)
            {
                // Leading dots are trimmed and case is lowered, so ".XLSX" and "xlsx" both match.
                type = type.TrimStart('.').ToLower(CultureInfo.CurrentCulture);
            }
            // "xls" gives an HSSF workbook (binary format) and "xlsx" gives an XSSF workbook (Open
            // XML). Any other value throws ArgumentNullException with the type in its message.
            return type switch
            {
                "xls" => new HSSFWorkbook(),
                "xlsx" => new XSSFWorkbook(),
                _ => throw new ArgumentNullException("Undefined type: " + type),
            };
        }

        /// <summary>
        /// 加载Excel
        /// </summary>
        /// <param name="path">Excel路径</param>
        /// <returns>Excel工作区</returns>
        public static IWorkbook LoadWorkbook(string path)
        {
            // GetExtension keeps the dot; it is trimmed below in the same way as in
            // CreateWorkbook.
            var type = Path.GetExtension(path);
            // The stream is opened before the extension is checked, so a missing file fails before
            // an unsupported extension is reported. The stream is disposed when the method
            // returns, after the workbook constructor has read it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            if (type != null)
            {
                type = type.TrimStart('.').ToLower(CultureInfo.CurrentCulture);
            }
            return type switch
            {
                "xls" => new HSSFWorkbook(stream),
                "xlsx" => new XSSFWorkbook(stream),
                _ => throw new ArgumentNullException("Undefined type: " + type),
            };
        }

        /// <summary>
        /// 判断是否是Xlsx
        /// </summary>
        /// <param name="type">扩展名</param>
        /// <returns>结果</returns>
        public static bool IsXlsx(string type)
        {
            // The match ignores case but trims nothing, so ".xlsx" gives false.
            return "xlsx".Equals(type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取单元格
        /// </summary>
        /// <param name="sheet">工作簿</param>
        /// <param name="rowNumber">行号</param>
        /// <param name="cellNumber">列号</param>
        /// <returns>Excel单元格</returns>
        public static ICell Cell(this ISheet sheet, int rowNumber, int cellNumber)
        {
            // Row and column are zero-based. A null sheet gives null, and a missing cell gives
            // null from GetCell, but a row that was never created makes GetRow return null, and
            // the chained GetCell call then throws.
            return sheet?.GetRow(rowNumber).GetCell(cellNumber);
        }

        /// <summary>
        /// 获取单元格
        /// </summary>
        /// <param name="sheet">工作簿</param>
        /// <param name="rowNumber">行号</param>
        /// <param name="column">列字母</param>
        /// <returns>Excel单元格</returns>
        public static ICell Cell(this ISheet sheet, int rowNumber, char column)
        {
            // The letter becomes an index by subtracting the code of 'A' from its upper-case form:
            // 'a' or 'A' gives 0 and 'C' gives 2. Only single letters are handled, so columns past
            // Z cannot be reached.
            int cellNumber = char.ToUpper(column, CultureInfo.CurrentCulture) - 65;
            // The row is one-based as in Excel: Cell(3, 'B') reads row index 2, column index 1.
            return sheet?.GetRow(rowNumber - 1).GetCell(cellNumber);
        }

        /// <summary>
        /// 单元格赋值
        /// </summary>
        /// <param name="cell">单元格</param>
        /// <param name="value">值</param>
        public static void SetCellValue(this ICell cell, decimal value)
        {
            // The decimal is stored as a double, the only numeric type a cell holds.
            cell?.SetCellValue(Convert.ToDouble(value));
        }

        /// <summary>
        /// 单元格赋值
        /// </summary>
        /// <param name="cell">单元格</param>
        /// <param name="value">值</param>
        public static void SetCellValue(this ICell cell, decimal? value)
        {
            // A null value leaves the cell as it was rather than clearing it.
            if (cell != null && value.HasValue)
            {
                cell.SetCellValue(Convert.ToDouble(value, CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// 单元格赋值
        /// </summary>
        /// <param name="cell">单元格</param>
        /// <param name="value">值</param>
        public static void SetCellValue(this ICell cell, int? value)
        {
            if (cell != null && value.HasValue)
            {
                cell.SetCellValue(Convert.ToDouble(value, CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// 单元格赋值
        /// </summary>
        /// <param name="cell">单元格</param>
        /// <param name="value">值</param>
        public static void SetCellValue(this ICell cell, double? value)
        {
            if (cell != null && value.HasValue)
            {
                cell.SetCellValue(Convert.ToDouble(value, CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// 单元格赋值
        /// </summary>
        /// <param name="cell">单元格</param>
        /// <param name="value">值</param>
        public static void SetCellValue(this ICell cell, DateTime? value)
        {
            if (cell != null && value.HasValue)
            {
                // The date is stored as a numeric date value; how it is shown depends on the
                // cell's style.
                cell.SetCellValue(value.Value);
            }
        }

        /// <summary>
        /// 单元格赋值
        /// </summary>
        /// <param name="cell">单元格</param>
        /// <param name="format">格式化字符串</param>
        /// <param name="args">数据</param>
        public static void SetCellValue(this ICell cell, string format, params object[] args)
        {
            if (cell != null)
            {
                // The text is formatted with the current culture, and the cell becomes a string
                // cell.
                cell.SetCellValue(string.Format(CultureInfo.CurrentCulture, format, args));
            }
        }

        /// <summary>
        /// 单元格格式化赋值
        /// </summary>
        /// <param name="cell">单元格</param>
        /// <param name="args">格式化参数</param>
        public static void SetFormatValue(this ICell cell, params object[] args)
        {
            if (cell != null)
            {
                // The cell's own text is used as the format template. For example, "Total: {0}"
                // with the argument 5 becomes "Total: 5", so the cell must already hold text with
                // placeholders.
                cell.SetCellValue(string.Format(CultureInfo.CurrentCulture, cell.StringCellValue, args));
            }
        }

        /// <summary>
        /// Builds the formula text without a leading '=' and turns zero-based indexes into
        /// one-based ones. For example, (0, 0, 4, 2) gives
        /// SUM(INDIRECT(ADDRESS(1,1)&amp;":"&amp;ADDRESS(5,3))), which sums A1:C5. INDIRECT
        /// resolves the range when the sheet is calculated.
        /// </summary>
        public static string GenerateSumFormula(int startRow, int startColumn, int endRow, int endColumn)
        {
            return string.Format(CultureInfo.CurrentCulture, "SUM(INDIRECT(ADDRESS({0},{1})&\":\"&ADDRESS({2},{3})))", startRow + 1, startColumn + 1, endRow + 1, endColumn + 1);
        }

        /// <summary>
        /// 按指定行高插入行
        /// </summary>
        /// <param name="sheet">工作簿</param>
        /// <param name="rowNumber">基准行</param>
        /// <param name="range">插入行范围</param>
        /// <param name="count">循环插入次数</param>
        public static void InsertRow(this ISheet sheet, int rowNumber, int range = 1, int count = 1, int targetRowNumber = 0)
        {
            // A null sheet, or a range or count that is zero or negative, does nothing.
            if (sheet != null && range > 0 && count > 0)
            {
                int totalRows = range * count;
                // By default the copies go right after the source block. A positive
                // targetRowNumber puts them elsewhere; 0 means the default, so row 0 cannot be
                // chosen as a target.
                var startNumber = targetRowNumber > 0 ? targetRowNumber : rowNumber + range;
                // Rows are shifted only when something lies at or below the insertion point. They
                // move down by range times count, keep their heights (true) and leave the original
                // row heights as they are (false).
                if (startNumber <= sheet.LastRowNum)
                {
                    sheet.ShiftRows(startNumber, sheet.LastRowNum, totalRows, true, false);
                }
                // Copy j of source row i goes to startNumber + i + j*range. With rowNumber 5,
                // range 2 and count 2, the start is 7: row 5 goes to 7 and 9, and row 6 goes to 8
                // and 10.
                for (int i = 0; i < range; i++)
                {
                    IRow sourceRow = sheet.GetRow(rowNumber + i);
                    for (int j = 0; j < count; j++)
                    {
                        IRow newRow = sheet.CreateRow(startNumber + i + j * range);
                        if (sourceRow != null)
                        {
                            // LastCellNum is one past the last cell index. Every position up to it
                            // gets a new cell, but positions empty in the source get no value and
                            // no style.
                            for (int k = 0; k < sourceRow.LastCellNum; k++)
                            {
                                ICell newCell = newRow.CreateCell(k);
                                ICell sourceCell = sourceRow.GetCell(k);
                                if (sourceCell != null)
                                {
                                    // Blank cells and any other cell types copy no value, but they
                                    // still get the style below.
                                    switch (sourceCell.CellType)
                                    {
                                        case CellType.String:
                                            newCell.SetCellValue(sourceCell.StringCellValue);
                                            break;
                                        case CellType.Formula:
                                            // Formula text is copied as written, and its cell
                                            // references are not adjusted for the new row.
                                            newCell.CellFormula = sourceCell.CellFormula;
                                            break;
                                        case CellType.Numeric:
                                            newCell.SetCellValue(sourceCell.NumericCellValue);
                                            break;
                                        case CellType.Boolean:
                                            newCell.SetCellValue(sourceCell.BooleanCellValue);
                                            break;
                                        case CellType.Error:
                                            newCell.SetCellErrorValue(sourceCell.ErrorCellValue);
                                            break;
                                    }
                                    // The new cell is given the same style object as the source
                                    // cell.
                                    newCell.CellStyle = sourceCell.CellStyle;
                                }
                            }
                            if (sourceRow.RowStyle != null)
                            {
                                newRow.RowStyle = sourceRow.RowStyle;
                            }
                            newRow.HeightInPoints = sourceRow.HeightInPoints;
                        }
                    }
                }
                if (sheet.RowBreaks.Length != 0)
                {
                    startNumber = targetRowNumber > 0 ? targetRowNumber : rowNumber + range;
                    // Breaks inside the source block are copied into each copy of the block.
                    IEnumerable<int> copiedBreaks = sheet.RowBreaks.Where(r => rowNumber + range > r && r >= rowNumber);
                    // Breaks at or after the insertion point move down by the full inserted
                    // height.
                    IEnumerable<int> followingBreaks = sheet.RowBreaks.Where(r => r >= startNumber);
                    List<int> breaks = new List<int>();
                    foreach (var rowBreak in copiedBreaks)
                    {
                        for (int i = 1; i <= count; i++)
                        {
                            // The i-th copy of a break at row r keeps its offset in the block; e.g.
                            // r 5, rowNumber 5, range 3, count 2 and no target gives 8 and 11.
                            int newBreak = startNumber + range * (i - 1) + rowBreak - rowNumber;
                            breaks.Add(newBreak);
                        }
                    }
                    // Each later break is removed at its old row, and its new row is queued to be
                    // added.
                    foreach (int rowBreak in followingBreaks)
                    {
                        int newBreak = rowBreak + range * count;
                        breaks.Add(newBreak);
                        sheet.RemoveRowBreak(rowBreak);
                    }
                    // New breaks are set only after all removals, so a new position that equals an
                    // old one is not removed afterwards.
                    foreach (int breakRow in breaks)
                    {
                        sheet.SetRowBreak(breakRow);
                    }
                }
                if (sheet.NumMergedRegions > 0)
                {
                    startNumber = targetRowNumber > 0 ? targetRowNumber : rowNumber + range;
                    // The loop runs backwards, so removing region i does not shift the indexes of
                    // regions not yet visited.
                    for (int i = sheet.NumMergedRegions - 1; 0 <= i; i--)
                    {
                        var mergedRegion = sheet.GetMergedRegion(i);
                        // Null region entries are removed.
                        if (mergedRegion == null)
                        {
                            sheet.RemoveMergedRegion(i);
                            continue;
                        }
                        int regionHeight = mergedRegion.LastRow - mergedRegion.FirstRow;
                        // Only merges whose first row lies inside the source block are copied, and
                        // each copy keeps the full height of the merge, even one that runs past
                        // the block.
                        if (mergedRegion.FirstRow >= rowNumber && rowNumber + range > mergedRegion.FirstRow)
                        {
                            for (int j = 0; j < count; j++)
                            {
                                // For example, a merge over rows 6–7 with rowNumber 5, range 3,
                                // count 2 and start 8 is copied to rows 9–10 and 12–13.
                                int firstRow = startNumber + range * j + mergedRegion.FirstRow - rowNumber;
                                int lastRow = firstRow + regionHeight;
                                sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(firstRow, lastRow, mergedRegion.FirstColumn, mergedRegion.LastColumn));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 按指定行数移除行
        /// </summary>
        /// <param name="sheet">工作簿</param>
        /// <param name="rowNumber">起始行</param>
        /// <param name="range">移除行数</param>
        /// <param name="shift">是否上移后续行</param>
        public static void ClearRow(this ISheet sheet, int rowNumber, int range = 1, bool shift = false)
        {
            if (sheet != null)
            {
                for (int i = 0; i < range; i++)
                {
                    // Rows are emptied one by one; a row that was never created is skipped.
                    if (sheet.GetRow(rowNumber + i) != null)
                    {
                        // RemoveRow empties the row in place. Without shift, the rows below do not
                        // move up.
                        sheet.RemoveRow(sheet.GetRow(rowNumber + i));
                    }
                }
                // Without shift, merges and page breaks are left as they are.
                if (shift)
                {
                    // Merges that start inside the cleared block are dropped; merges that start
                    // above it are kept. The loop runs backwards for stable indexes.
                    for (int i = sheet.NumMergedRegions - 1; 0 <= i; i--)
                    {
                        var mergedRegion = sheet.GetMergedRegion(i);
                        if (mergedRegion == null)
                        {
                            sheet.RemoveMergedRegion(i);
                        }
                        else if (rowNumber <= mergedRegion.FirstRow && mergedRegion.FirstRow < rowNumber + range)
                        {
                            sheet.RemoveMergedRegion(i);
                        }
                    }
                    if (sheet.RowBreaks.Length != 0)
                    {
                        var anchors = sheet.RowBreaks;
                        List<int> breaks = new List<int>();
                        foreach (int rowBreak in anchors)
                        {
                            // Breaks at or past the end of the block move up by range. For
                            // example, rowNumber 4, range 2 and a break at 9 give a new break at
                            // 7.
                            if (rowBreak >= rowNumber + range)
                            {
                                int newBreak = rowBreak - range;
                                breaks.Add(newBreak);
                            }
                            // Every break after rowNumber is removed. Breaks strictly inside the
                            // block are not added again, and a break exactly at rowNumber stays.
                            if (rowBreak > rowNumber)
                            {
                                sheet.RemoveRowBreak(rowBreak);
                            }
                        }
                        foreach (int breakRow in breaks)
                        {
                            sheet.SetRowBreak(breakRow);
                        }
                    }
                    if (rowNumber < sheet.LastRowNum)
                    {
                        // Rows below the block move up by range rows and keep their heights.
                        sheet.ShiftRows(rowNumber + range, sheet.LastRowNum, -range, true, false);
                    }
                }
            }
        }

        /// <summary>
        /// 自动调整行高
        /// </summary>
        /// <param name="sheet">工作簿</param>
        /// <param name="rowNumber">行号</param>
        public static void AutoHeight(this ISheet sheet, int rowNumber)
        {
            // The result starts at -1, so a row with no cells ends up with Height set to -1.
            short maxHeight = -1;
            if (sheet != null)
            {
                // The row must exist, or reading LastCellNum throws.
                IRow row = sheet.GetRow(rowNumber);
                short lastCellNum = row.LastCellNum;
                for (int i = 0; i < lastCellNum; i++)
                {
                    // A cell that was never created adds no height.
                    if (row.GetCell(i) == null)
                    {
                        continue;
                    }
                    // Column widths are in 1/256 of a character, and font and row heights are in
                    // twips (1/20 point).
                    double width = sheet.GetColumnWidth(i);
                    // A merge starting at this cell widens it to the merge's last column.
                    for (int j = 0; j < sheet.NumMergedRegions; j++)
                    {
                        NPOI.SS.Util.CellRangeAddress mergedRegion = sheet.GetMergedRegion(j);
                        if (mergedRegion != null && mergedRegion.FirstRow == rowNumber && mergedRegion.FirstColumn == i)
                        {
                            for (int k = i + 1; k <= mergedRegion.LastColumn; k++)
                            {
                                width += sheet.GetColumnWidth(k);
                            }
                        }
                    }
                    // Text is split only on "\r\n"; a bare "\n" does not start a new line here.
                    string[] lines = row.GetCell(i).ToString().Split(new string[1]
                    {
                        "\r\n"
                    }, StringSplitOptions.None);
                    double fontHeight = row.GetCell(i).CellStyle.GetFont(sheet.Workbook).FontHeight;
                    int byteCount = 0;
                    foreach (string s in lines)
                    {
                        // Width is estimated from the byte count in Encoding.Default, so
                        // characters that encode to more bytes count as wider.
                        byteCount += Encoding.Default.GetByteCount(s);
                    }
                    double textWidth = byteCount * fontHeight / 2.0;
                    // Example: fontHeight 220 and 10 bytes give a textWidth of 1100. With a width
                    // of 2560 the text fits, so lineHeight is 220. For a single line and a current
                    // row.Height of 300, height is 300 − 220 + 0 + 660 = 740.
                    double lineHeight = (textWidth <= width) ? fontHeight : (textWidth / width * fontHeight);
                    double height = row.Height - fontHeight + (lines.Length - 1) * fontHeight + lineHeight * 3.0;
                    if (height > maxHeight)
                    {
                        // The largest estimate over all cells wins; the cast drops any fraction.
                        maxHeight = (short)height;
                    }
                }
                row.Height = maxHeight;
            }
        }

        /// <summary>
        /// 按指定行高自动调整范围内行平均高度
        /// </summary>
        /// <param name="sheet">工作簿</param>
        /// <param name="rowNumber">行号</param>
        /// <param name="range">插入行数</param>
        public static void AverageHeight(this ISheet sheet, int rowNumber, int range)
        {
            float total = 0f;
            if (sheet != null)
            {
                // Every row in the range must exist. A range of 0 skips both loops, so nothing
                // changes.
                for (int i = 0; i < range; i++)
                {
                    total += sheet.GetRow(rowNumber + i).HeightInPoints;
                }
                // For example, heights of 15 and 25 points set both rows to 20.
                var height = total / range;
                for (int i = 0; i < range; i++)
                {
                    sheet.GetRow(rowNumber + i).HeightInPoints = height;
                }
            }
        }

        /// <summary>
        /// 通过快捷模板填充数据
        /// </summary>
        /// <param name="sheet">工作簿</param>
        /// <param name="data">数据集</param>
        /// <param name="sourceRowNum">填充行数</param>
        /// <param name="rowHeight">行高</param>
        /// <param name="action">填充逻辑</param>
        public static void Fill<T>(this ISheet sheet, IEnumerable<T> data, int sourceRowNum, RowHeight rowHeight, Action<IRow, T> action)
        {
            if (sheet != null && data != null)
            {
                // The template row must exist. Its cells supply the styles, its LastCellNum the
                // width and its height the Fixed height.
                IRow sourceRow = sheet.GetRow(sourceRowNum);
                // Styles are taken from the template row's existing cells by column; a gap gets none.
                var cellStyles = sourceRow.Cells.ToDictionary(x => x.ColumnIndex, x => x.CellStyle);
                short lastCellNum = sourceRow.LastCellNum;
                // The data is counted twice and then enumerated, so a lazy sequence is evaluated
                // three times and must give the same items each time.
                int endRow = sourceRowNum + data.Count();
                float heightInPoints = sourceRow.HeightInPoints;
                int dataCount = data.Count();
                int current = sourceRowNum;
                // With at least two items and rows below the template, the rows after it move down
                // dataCount − 1. The template row itself is reused for the first item: a template
                // at row 3 with 4 items shifts rows 4 and below by 3 and fills rows 3–6.
                if (sourceRowNum < sheet.LastRowNum && dataCount >= 2)
                {
                    sheet.ShiftRows(sourceRowNum + 1, sheet.LastRowNum, dataCount - 1);
                }
                foreach (T datum in data)
                {
                    IRow targetRow = null;
                    if (current < endRow)
                    {
                        // CreateRow replaces any row at this index, including the template row, so
                        // styles are taken from the dictionary captured before the loop.
                        targetRow = sheet.CreateRow(current);
                        for (int i = 0; i < lastCellNum; i++)
                        {
                            targetRow.CreateCell(i).CellStyle = cellStyles.GetValueOrDefault(i);
                        }
                    }
                    else
                    {
                        targetRow = sheet.GetRow(current);
                    }
                    action.Invoke(targetRow, datum);
                    // Auto re-estimates the height after the delegate has filled the row, Fixed
                    // restores the template height, and any other value leaves the height
                    // unchanged.
                    if (rowHeight == RowHeight.Auto)
                    {
                        sheet.AutoHeight(current);
                    }
                    else if (rowHeight == RowHeight.Fixed)
                    {
                        targetRow.HeightInPoints = heightInPoints;
                    }
                    current++;
                }
            }
        }

        /// <summary>
        /// 自动调整宽度
        /// </summary>
        /// <param name="sheet">工作簿</param>
        public static void AutoWidth(this ISheet sheet)
        {
            if (sheet != null)
            {
                // The column count comes from row 0, which must exist, and each of its columns is
                // sized to fit its contents.
                for (int i = 0; i < sheet.GetRow(0).LastCellNum; i++)
                {
                    sheet.AutoSizeColumn(i);
                }
            }
        }
    }
}

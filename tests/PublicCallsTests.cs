/*
 * Exercises the back end's public helpers against the test database and real files under the
 * application base directory. It covers Excel export and import, report templates and sheet row
 * editing, mail through a local SMTP sink, phone messages, encryption, settings, log windows,
 * uploads, cascade deletes and direct SQL. Facts set up their own rows through the statically
 * imported Sql helper, mostly under fresh Guid keys, and put back the settings they change. Three
 * private helpers build a request from JSON, place a path under the base directory with its folder
 * created, and write a workbook to disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CounsellorBL;
using CounsellorBL.BLStructure;
using CounsellorBL.Helper;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using OT.COM.ArsenalDB;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;
using WebMvcEF.Extensions;
using Xunit;
using static BackEnd.Tests.BackEndFixture;

namespace BackEnd.Tests
{
	/// <summary>
	/// The public calls, against the database and the files.
	/// </summary>
	[Collection("BackEnd")]
	public class PublicCallsTests
	{
		/// <summary>
		/// Json.NET accepts the relaxed JSON used here, with unquoted keys and single quotes.
		/// ToObject converts only the top level to the dictionary, so nested objects such as items
		/// stay JObject values inside param.
		/// </summary>
		private static CRequestMessage request(string i_sParam)
		{
			return new CRequestMessage() { param = JObject.Parse(i_sParam).ToObject<Dictionary<string, object>>() };
		}

		/// <summary>
		/// Creates the parent folder before returning, so writers and readers can use the path
		/// directly; ("temp", "export.xls") gives &lt;base&gt;/temp/export.xls, and
		/// &lt;base&gt;/temp then exists.
		/// </summary>
		private static string baseFile(params string[] i_saParts)
		{
			string sPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(i_saParts));
			Directory.CreateDirectory(Path.GetDirectoryName(sPath));
			return sPath;
		}

		private static void save(IWorkbook i_wb, string i_sPath)
		{
			// FileMode.Create truncates an existing file, so a rerun overwrites the earlier
			// workbook, and the using block closes the stream before any reader opens the file.
			using (var fs = new FileStream(i_sPath, FileMode.Create, FileAccess.Write))
			{
				i_wb.Write(fs);
			}
		}

		[Fact]
		public void ExcelOutWritesSheetsWithTheirCaptions()
		{
			// A factory, so that each use gets its own fresh two-column, one-row table.
			Func<DataTable> fTable = () =>
			{
				var dt = new DataTable();
				dt.Columns.Add("a");
				dt.Columns.Add("b");
				dt.Rows.Add("1", "x");
				return dt;
			};
			// Only column a has a caption in items, and the test expects the sheet to hold just
			// that column, headed by its caption, with its value read back as text.
			Assert.True(DBService.CreateExcel(fTable(), request("{filename:'out', items:{a:'Caption A'}}"), out string sPath));
			// The returned path is relative to ServiceBase.RootPath, so it is joined to that root
			// before reading.
			DataTable dtBack = ExcelHelper.GetDataTableFromExcelFile(Path.Combine(ServiceBase.RootPath, sPath));
			Assert.Equal(new[] { "Caption A" }, dtBack.Columns.Cast<DataColumn>().Select(f => f.ColumnName));
			Assert.Equal("1", dtBack.Rows[0][0]);

			var lRows = new List<Dictionary<string, object>>() { new Dictionary<string, object>() { ["a"] = 1, ["b"] = "y" } };
			// CreateExcelFiles takes dictionaries instead of a table; the path is expected under
			// Uploads/ExpExcel, beginning with the requested file name, and caption B replaces key
			// b as the header.
			Assert.True(DBService.CreateExcelFiles(lRows, request("{filename:'files', items:{a:'A', b:'B'}}"), out sPath));
			Assert.StartsWith(Path.Combine("Uploads", "ExpExcel", "files"), sPath, StringComparison.Ordinal);
			Assert.Equal("y", ExcelHelper.GetDataTableFromExcelFile(Path.Combine(ServiceBase.RootPath, sPath)).Rows[0]["B"]);

			var ds = new DataSet();
			ds.Tables.Add(fTable());
			var lParams = new[] { "one", "two" }.Select(s =>
			{
				// Both parameter sets target one file, export.xls under temp, and differ only by
				// sheet name.
				var p = new ExcelHelperParameter() { QueryData = new QueryDataSet() { DATA = ds, Total = 1 }, FileName = "export.xls", Path = "temp", SheetName = s };
				p.HeaderMappingData.Add(new Dictionary<string, object>() { ["name"] = "a", ["display"] = "A" });
				p.HeaderMappingData.Add(new Dictionary<string, object>() { ["name"] = "b", ["display"] = "B" });
				// The map rewrites column b per row, so x is exported as Tx.
				p.TraslateMap["b"] = d => "T" + d["b"];
				return p;
			}).ToList();
			Assert.True(ExcelHelper.ExportExcel(lParams[0]));
			// The export lands at <base>/temp/export.xls, the same path baseFile resolves, so
			// reading sheet one shows the translated value.
			Assert.Equal("Tx", ExcelHelper.GetDataTableFromExcelFile(baseFile("temp", "export.xls"), "one").Rows[0]["B"]);
			// The multi-sheet export rewrites the same file with one sheet per parameter; the
			// second sheet's header is the display name A, not the field name a.
			Assert.True(ExcelHelper.ExportExcelWithMultSheet(lParams));
			Assert.Equal("A", ExcelHelper.GetDataTableFromExcelFile(baseFile("temp", "export.xls"), "two").Columns[0].ColumnName);

			// The test expects the first value of a plain field (1, a long because JSON integers
			// parse as Int64) and the x_scan_sval values joined with semicolons in array order,
			// A;B.
			Dictionary<string, object> dic = DBService.getToExcelData(JArray.Parse("[{a:1, x_scan_sval:'A'}, {a:2, x_scan_sval:'B'}]"));
			Assert.Equal(1L, dic["a"]);
			Assert.Equal("A;B", dic["x_scan_sval"]);
		}

		[Fact]
		public void ExcelInReadsXlsAndXlsxByNameOrFirstSheetAndComparesRows()
		{
			// After the loop this holds the table read from the .xlsx pass.
			DataTable dtOld = null;
			// The same two-sheet workbook is written once as .xls (HSSF) and once as .xlsx (XSSF),
			// so both formats are read back.
			foreach (IWorkbook wb in new IWorkbook[] { new HSSFWorkbook(), new XSSFWorkbook() })
			{
				// A cover sheet comes first: reading by name has to skip it, while reading without
				// a name lands on it.
				wb.CreateSheet("first").CreateRow(0).CreateCell(0).SetCellValue("cover");
				ISheet sheet = wb.CreateSheet("data");
				string[][] saRows = { new[] { "uid", "name" }, new[] { "u1", "n1" }, new[] { "u2", "n2" } };
				for (int i = 0; i < saRows.Length; i++)
				{
					IRow row = sheet.CreateRow(i);
					row.CreateCell(0).SetCellValue(saRows[i][0]);
					row.CreateCell(1).SetCellValue(saRows[i][1]);
				}
				string sFile = baseFile("temp", "in" + (wb is HSSFWorkbook ? ".xls" : ".xlsx"));
				save(wb, sFile);

				// The first row of the named sheet becomes the column names, leaving uid and name
				// as columns over two data rows.
				dtOld = ExcelHelper.GetDataTableFromExcelFile(sFile, "data");
				Assert.Equal(new[] { "n1", "n2" }, dtOld.Rows.Cast<DataRow>().Select(f => f["name"]));
				// Without a sheet name the first sheet is read, and its single cell becomes the
				// lone column name.
				Assert.Equal("cover", ExcelHelper.GetDataTableFromExcelFile(sFile).Columns[0].ColumnName);
			}

			DataTable dtNew = dtOld.Copy();
			dtNew.Rows[1]["name"] = "changed";
			dtNew.Rows.Add("u3", "n3");
			// Expected are the new rows with no equal old row under the comparer: u2, whose name
			// changed, and the added u3.
			Assert.Equal(new object[] { "u2", "u3" }, ExcelHelper.AddNewRow(dtNew, dtOld, DataRowComparer.Default).Select(f => f["uid"]));
			// u1 now differs from its old row in name while still matching on uid.
			dtNew.Rows[0]["name"] = DBNull.Value;
			// Rows are expected to split into adds, whose uid is not in the old table (u3), and
			// modifies (u1 and u2).
			ExcelHelper.AddOrModifyRow(dtOld, dtNew, out List<DataRow> lAdd, out List<DataRow> lModify);
			Assert.Equal("u3", Assert.Single(lAdd)["uid"]);
			// A field emptied in the new rows keeps the old row.
			Assert.Equal(new object[] { "n1", "changed" }, lModify.Select(f => f["name"]));
		}

		[Fact]
		public void ReportFillsTheTemplateIntoTempUploads()
		{
			var wb = new XSSFWorkbook();
			// The template cell holds a format placeholder that SetFormatValue fills with 12.
			wb.CreateSheet("report").CreateRow(0).CreateCell(0).SetCellValue("Total {0}");
			// Report is expected to find the template by name as App_Data/monthly.xlsx under the
			// base directory.
			save(wb, baseFile("App_Data", "monthly.xlsx"));

			string sResult = NpoiExtension.Report("monthly", s => s.Cell(0, 0).SetFormatValue(12));
			Assert.StartsWith(Path.Combine("temp", "uploads", "monthly"), sResult, StringComparison.Ordinal);
			// The result path is relative to the base directory; with a column letter the row is
			// one-based, so Cell(1, 'A') is the cell written at Cell(0, 0).
			Assert.Equal("Total 12", NpoiExtension.LoadWorkbook(baseFile(sResult)).GetSheetAt(0).Cell(1, 'A').StringCellValue);
		}

		[Fact]
		public void SheetRowsAreInsertedClearedFilledAndSized()
		{
			ISheet sheet = NpoiExtension.CreateWorkbook(".XLS").CreateSheet("s");
			string[] saRows = { "head", "item", "foot" };
			for (int i = 0; i < saRows.Length; i++)
			{
				sheet.CreateRow(i).CreateCell(0).SetCellValue(saRows[i]);
			}
			sheet.GetRow(1).HeightInPoints = 30;

			// From rows head, item and foot the test expects item repeated twice below itself,
			// with the copies keeping the 30-point height.
			sheet.InsertRow(1, 1, 2);
			Assert.Equal(new[] { "head", "item", "item", "item", "foot" }, Enumerable.Range(0, 5).Select(i => sheet.Cell(i, 0).StringCellValue));
			Assert.Equal(30, sheet.GetRow(3).HeightInPoints);
			// Clearing rows 2 and 3 with shifting leaves head, item, foot; one-based Cell(3, 'A')
			// is zero-based row 2, now foot.
			sheet.ClearRow(2, 2, true);
			Assert.Equal("foot", sheet.Cell(3, 'A').StringCellValue);

			// One template row at 1 is expanded into three, pushing foot from row 2 to row 4; the
			// null entry is expected to read as 0.
			sheet.Fill(new decimal?[] { 1.5m, 2, null }, 1, RowHeight.Fixed, (r, d) => r.GetCell(0).SetCellValue(d));
			Assert.Equal(new[] { 1.5, 2, 0 }, Enumerable.Range(1, 3).Select(i => sheet.Cell(i, 0).NumericCellValue));
			Assert.Equal("foot", sheet.Cell(4, 0).StringCellValue);

			sheet.GetRow(2).HeightInPoints = 10;
			// Row 1 keeps the template's 30 points, so the expected 20 is the mean of 30 and 10.
			sheet.AverageHeight(1, 2);
			Assert.Equal(20, sheet.GetRow(2).HeightInPoints);
			short iHeight = sheet.GetRow(0).Height;
			sheet.Cell(0, 0).SetCellValue("a long heading\r\nover two lines");
			sheet.AutoHeight(0);
			// The two-line text is expected to make the row taller than before.
			Assert.True(sheet.GetRow(0).Height > iHeight);
			sheet.AutoWidth();
			Assert.True(sheet.GetColumnWidth(0) > 0);
			ISheet sparse = new XSSFWorkbook().CreateSheet();
			sparse.CreateRow(0).CreateCell(0).SetCellValue("x");
			// The range covers a row that was never created, and the existing row 0 is expected to
			// be removed.
			sparse.ClearRow(0, 2);
			Assert.Null(sparse.GetRow(0));

			// A template row with a cell never created between its first and last.
			ISheet gaps = sheet.Workbook.CreateSheet("gaps");
			ICellStyle cs = sheet.Workbook.CreateCellStyle();
			gaps.CreateRow(0).CreateCell(0).SetCellValue("a");
			// Cell 1 is never created, so the row has a gap between cells 0 and 2.
			gaps.GetRow(0).CreateCell(2).CellStyle = cs;
			gaps.AutoHeight(0);
			gaps.Fill(new[] { 1, 2 }, 0, RowHeight.Auto, (r, d) => r.GetCell(0).SetCellValue(d));
			// Filling from that row is expected to carry cell 2's style into the new row 1.
			Assert.Equal(cs.Index, gaps.Cell(1, 2).CellStyle.Index);

			// Indices are zero-based while ADDRESS takes one-based row and column, so rows 0 to 4
			// of column 0 become ADDRESS(1,1) to ADDRESS(5,1).
			Assert.Equal("SUM(INDIRECT(ADDRESS(1,1)&\":\"&ADDRESS(5,1)))", NpoiExtension.GenerateSumFormula(0, 0, 4, 0));
			// The extension check is expected to ignore case, and an unsupported extension to
			// throw ArgumentNullException.
			Assert.True(NpoiExtension.IsXlsx("XLSX"));
			Assert.IsType<XSSFWorkbook>(NpoiExtension.CreateWorkbook("xlsx"));
			Assert.Throws<ArgumentNullException>(() => NpoiExtension.CreateWorkbook("csv"));
		}

		[Fact]
		public void MailGoesToEveryRecipientAndAdminMailToTheSetting()
		{
			// The port comes from the MAILPORT setting, which also decides where the sink listens.
			int iPort = int.Parse(CustomizeDBMgr.SettingData["MAILPORT"]);
			string sAttach = baseFile("temp", "attached.txt");
			File.WriteAllText(sAttach, "attached");
			var sink = new SmtpSink(iPort);
			// Disposing waits for the session to finish, so Recipients and Data are complete
			// before the asserts below.
			using (sink)
			{
				Func<string, List<MailAccountInfo>> fTo = s => new List<MailAccountInfo>() { new MailAccountInfo() { EMail = s, Name = s } };
				Assert.Null(new MailHelper().Send("Report", "<b>body</b>", fTo("to@localhost"), true, fTo("cc@localhost"), fTo("bcc@localhost"), new List<string>() { sAttach }));
			}
			// Sorted, because the order of RCPT commands is not asserted.
			Assert.Equal(new[] { "bcc@localhost", "cc@localhost", "to@localhost" }, sink.Recipients.OrderBy(f => f));
			Assert.Contains("Subject: Report", sink.Data.ToString(), StringComparison.Ordinal);
			Assert.Contains("attached.txt", sink.Data.ToString(), StringComparison.Ordinal);

			// SYSTEMERROR_MAIL is the setting the test expects SendAdminMail to read for its
			// recipient.
			Sql("UPDATE tb_sys_system_setting SET key_value = 'admin@localhost' WHERE name = 'SYSTEMERROR_MAIL'");
			sink = new SmtpSink(iPort);
			using (sink)
			{
				Assert.Null(MailHelper.SendAdminMail("Failure", "body"));
			}
			// Put back before asserting, so a failed check still leaves the setting empty.
			Sql("UPDATE tb_sys_system_setting SET key_value = '' WHERE name = 'SYSTEMERROR_MAIL'");
			Assert.Equal(new[] { "admin@localhost" }, sink.Recipients);
		}

		[Fact]
		public void PhoneMessageIsSentAndItsResultChecked()
		{
			Assert.Null(PhoneMessageSenderHelper.SendPhoneMessage("account", "pass", "測試訊息", "0912345678", out string sReply));
			// The reply is expected in kmsgid=<digits> form and is passed back unchanged as the id
			// to check.
			Assert.Matches("^kmsgid=[0-9]+$", sReply);
			Assert.Null(PhoneMessageSenderHelper.CheckPhoneMessageResult("account", "pass", sReply, out string sStatus));
			Assert.Equal("statusstr=DELIVRD", sStatus);
			// Id 0 is expected to give an ERROR status.
			PhoneMessageSenderHelper.CheckPhoneMessageResult("account", "pass", "kmsgid=0", out sStatus);
			Assert.StartsWith("statusstr=ERROR", sStatus, StringComparison.Ordinal);
		}

		[Fact]
		public void EncryptThenDecryptGivesTheTextBack()
		{
			// A null result means success; the round trip uses non-ASCII text.
			Assert.Null(EncryptHelper.Encrypt("機密 text", out string sCipher));
			Assert.NotEqual("機密 text", sCipher);
			Assert.Null(EncryptHelper.Decrypt(sCipher, out string sPlain));
			Assert.Equal("機密 text", sPlain);
		}

		[Fact]
		public void SettingsAndTheActiveParametersOfOneCatalog()
		{
			Assert.Null(SystemSettingHelper.GetSetting("TEMP_PATH", out tb_sys_system_setting tb));
			Assert.Equal("temp", tb.key_value);
			Assert.Equal("Uploads", SystemSettingHelper.FileFolder(SystemSettingHelper.EPath.EP_FILE));
			Assert.Equal("temp", SystemSettingHelper.FileFolder(SystemSettingHelper.EPath.EP_FILETMP));
			// Renaming the row makes FileFolder for EP_FILE return null, which ties EP_FILE to the
			// UPLOAD_PATH row.
			Sql("UPDATE tb_sys_system_setting SET name = 'UPLOAD_PATH off' WHERE name = 'UPLOAD_PATH'");
			// The finally block restores the name even when the assert fails.
			try
			{
				Assert.Null(SystemSettingHelper.FileFolder(SystemSettingHelper.EPath.EP_FILE));
			}
			finally
			{
				Sql("UPDATE tb_sys_system_setting SET name = 'UPLOAD_PATH' WHERE name = 'UPLOAD_PATH off'");
			}
			Assert.Equal(CustomizeDBMgr.SettingData["TOKEN_EXP_MINUTE"], TestService.GetSetting()["TOKEN_EXP_MINUTE"]);

			// A unique catalog name, because the lookup is by name and earlier runs leave their
			// rows.
			string sCatalog = "catalog " + Guid.NewGuid();
			string sUid = Guid.NewGuid().ToString();
			Sql("INSERT INTO tb_sys_paramcatalog (uid, name, status_flag) VALUES (@p0, @p1, 1), (@p2, 'other catalog', 1)", sUid, sCatalog, Guid.NewGuid().ToString());
			// Both params belong to the new catalog; only the one with status_flag 1 is expected
			// back.
			Sql("INSERT INTO tb_sys_param (uid, paramcatalog, name, status_flag) VALUES (@p0, @p1, 'active', 1), (@p2, @p1, 'inactive', 0)", Guid.NewGuid().ToString(), sUid, Guid.NewGuid().ToString());
			Assert.Null(ParameterHelper.FetchByParamcatalog(sCatalog, out List<tb_sys_param> lp));
			Assert.Equal("active", Assert.Single(lp).name);
		}

		[Fact]
		public void LogWindowStartsLogRangeDaysBackAndEndsADayLater()
		{
			DateTime dtToday = DateTime.Now.Date;
			Func<string, string, ScheduleRange> fParse = (s, e) =>
			{
				Assert.Null(ScheduleRange.ParseLogStartEnd("log", JArray.Parse("[{wheredata:{log_start:'" + s + "', log_end:'" + e + "'}}]"), out ScheduleRange sr));
				return sr;
			};
			// With no LOG_RANGE row the window defaults to 14 days, so a start in 2000 is raised
			// to today minus 14 and the end moves one day past the one given.
			Sql("DELETE FROM tb_sys_system_setting WHERE name = 'LOG_RANGE'");
			ScheduleRange srRange = fParse("2000-01-01", dtToday.AddDays(2).ToString("yyyy-MM-dd"));
			Assert.Equal(dtToday.AddDays(-14), srRange.Start);
			Assert.Equal(dtToday.AddDays(3), srRange.End);

			Sql("INSERT INTO tb_sys_system_setting (uid, name, key_value) VALUES ('LOG_RANGE', 'LOG_RANGE', '3')");
			// LOG_RANGE 3 raises the old start to today minus 3, while a start already inside the
			// window is kept.
			Assert.Equal(dtToday.AddDays(-3), fParse("2000-01-01", "").Start);
			Assert.Equal(dtToday.AddDays(-1), fParse(dtToday.AddDays(-1).ToString("yyyy-MM-dd"), "").Start);
			// An empty start with an end in the past is expected to give an end one year and one
			// day after today.
			Assert.Equal(dtToday.AddYears(1).AddDays(1), fParse("", "2000-01-01").End);
			Sql("DELETE FROM tb_sys_system_setting WHERE name = 'LOG_RANGE'");
			// An empty array yields the error key rather than a range.
			Assert.Equal("msg.param_not_expected", ScheduleRange.ParseLogStartEnd("log", new JArray(), out _));
		}

		[Fact]
		public void FileLookupGivesTheUploadLogRow()
		{
			string sUid = Guid.NewGuid().ToString();
			Sql("INSERT INTO tb_sys_uploadlog (uid, module, name, path) VALUES (@p0, 'm', 'f.txt', 'temp/f.txt')", sUid);
			Assert.Null(DownloadHelper.GetFilePathByID(sUid, out tb_sys_uploadlog tb));
			Assert.Equal(new[] { "f.txt", "temp/f.txt" }, new[] { tb.name, tb.path });
			// An unknown uid yields the error key and a null row.
			Assert.Equal("msg.param_not_expected", DownloadHelper.GetFilePathByID(Guid.NewGuid().ToString(), out tb));
			Assert.Null(tb);
		}

		[Fact]
		public void TestDataIsInserted()
		{
			// Clearing first lets the inserts run again; each underscore in LIKE matches one
			// character, so Test1__ covers Test100 to Test199, 100 rows.
			Sql("DELETE FROM tb_sys_org WHERE uid = '2'");
			Sql("DELETE FROM tb_sys_translation WHERE name LIKE 'Test1__'");
			new TestService().TestInsert();
			new TestService().FillTrans();
			Assert.Equal("ssss", Sql("SELECT name FROM tb_sys_org WHERE uid = '2'")[0][0]);
			var lTrans = Sql("SELECT name, trans FROM tb_sys_translation WHERE name LIKE 'Test1__' ORDER BY name");
			Assert.Equal(100, lTrans.Count);
			// Ordered by name, index 99 is Test199.
			Assert.Equal(new object[] { "Test199", "測試199" }, lTrans[99]);
		}

		[Fact]
		public void CascadeDeletesTheRowsThatReferenceTheRow()
		{
			string sCatalog = Guid.NewGuid().ToString();
			string sOther = Guid.NewGuid().ToString();
			Sql("INSERT INTO tb_sys_paramcatalog (uid, name) VALUES (@p0, 'cascade'), (@p1, 'kept')", sCatalog, sOther);
			// Two params reference the first catalog and one references the second.
			Sql("INSERT INTO tb_sys_param (uid, paramcatalog) VALUES (@p0, @p2), (@p1, @p2), (@p3, @p4)", Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), sCatalog, Guid.NewGuid().ToString(), sOther);

			// The foreign-key lookup runs before the cascade delete.
			TestService.FindSelfFK();
			new TestService().DeleteCascadeData("tb_sys_paramcatalog", new Dictionary<string, object>() { ["uid"] = sCatalog });
			Assert.Empty(Sql("SELECT 1 FROM tb_sys_param WHERE paramcatalog = @p0", sCatalog));
			Assert.Single(Sql("SELECT 1 FROM tb_sys_param WHERE paramcatalog = @p0", sOther));
			// The referencing params are removed, but the catalog row itself is expected to
			// remain.
			Assert.Single(Sql("SELECT 1 FROM tb_sys_paramcatalog WHERE uid = @p0", sCatalog));
		}

		[Fact]
		public void DirectSqlGivesTheProgramActions()
		{
			string sModule = Guid.NewGuid().ToString();
			string sProgram = Guid.NewGuid().ToString();
			string sAction = Guid.NewGuid().ToString();
			// Module, program and action are chained by uid so the query can join them.
			Sql("INSERT INTO tb_sys_module (uid, name, seq) VALUES (@p0, 'module x', 1)", sModule);
			Sql("INSERT INTO tb_sys_program (uid, name, module_uid, seq) VALUES (@p0, 'program x', @p1, 2)", sProgram, sModule);
			Sql("INSERT INTO tb_sys_program2action (uid, program_uid, action_name, sequence, status_flag) VALUES (@p0, @p1, 'Read', 3, 1)", sAction, sProgram);

			// The row is picked by the new action uid among all rows returned.
			DataRow dr = new TestService().Test().DATA.Tables[0].Rows.Cast<DataRow>().Single(f => (string)f["uid"] == sAction);
			Assert.Equal(new object[] { "Read", "program x", "module x", 1 }, new[] { dr["action_name"], dr["program_name"], dr["module_name"], dr["module_seq"] });
		}

		[Fact]
		public void UrlsAreFetchedInTheirOrder()
		{
			// Each response is expected to end with the kmsgid it was asked for, so the last
			// character identifies the request.
			string sUrl = CustomizeDBMgr.SettingData["SMSURL"] + "msgstatus.php?kmsgid=";
			Assert.EndsWith("a", TestService.GetURL(new Uri(sUrl + "a")).Result, StringComparison.Ordinal);
			Assert.Equal(new[] { "a", "b" }, TestService.GetURLAync(new[] { sUrl + "a", sUrl + "b" }).Select(f => f.Substring(f.Length - 1)));
			// The input is given in reverse order, so the expected b, a shows results follow the
			// input order rather than sorting.
			Assert.Equal(new[] { "b", "a" }, TestService.GetURLOrigin(new[] { sUrl + "b", sUrl + "a" }).Select(f => f.Substring(f.Length - 1)));
		}
	}
}

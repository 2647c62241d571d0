/*
 * Checks the data-layer rules that the services rest on, against the shared running back end and
 * its database: joins built from QueryJsonElement blocks, the flattening of a QueryDataSet into
 * QueryResponse records, Excel cell reading by cell type, the DBService error and request helpers,
 * and the entity and type helpers. Tests that write rows key them with fresh GUIDs through the
 * fixture's Sql, so their asserts match only their own rows. The BackEnd collection gives these
 * tests the same fixture as ProgramJobsTests, and xUnit does not run tests of one collection in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CounsellorBL;
using CounsellorBL.BLStructure;
using CounsellorBL.Common;
using CounsellorBL.Helper;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using OT.COM.ArsenalDB;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;
using Xunit;
using static BackEnd.Tests.BackEndFixture;

namespace BackEnd.Tests
{
	/// <summary>
	/// The rules that the jobs rest on: the joins of the data layer, its
	/// transactions, the rows of QueryResponse, Excel reading by cell type, and the shared helpers.
	/// </summary>
	[Collection("BackEnd")]
	public class DataLayerRulesTests
	{
		[Fact]
		public void JoinsComposeTheirBlocks()
		{
			// sEmpty is a catalog with no params, and sFull is one with two params: 'on' with
			// status_flag 1 and 'off' with status_flag 0.
			string sEmpty = Guid.NewGuid().ToString();
			string sFull = Guid.NewGuid().ToString();
			Sql("INSERT INTO tb_sys_paramcatalog (uid, name, status_flag) VALUES (@p0, @p0, 1), (@p1, @p1, 1)", sEmpty, sFull);
			Sql("INSERT INTO tb_sys_param (uid, paramcatalog, name, status_flag) VALUES (@p0, @p2, 'on', 1), (@p1, @p2, 'off', 0)", Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), sFull);
			// Builds two blocks. The catalog is filtered by uid through dicwherecols, and the
			// param block is LEFT JOINed to it on param.paramcatalog = catalog.uid and carries the
			// optional where node and display columns. A null from MakeSelectJoinByBlocks means
			// the command was built.
			Func<string, WhereNode, List<string>, QueryDataSet> fJoin = (c, w, d) =>
			{
				var qjc = new QueryJsonElementCollection();
				QueryJsonElement qjeCatalog = qjc.GetInst();
				qjeCatalog.table = "EnterprizeV4.tb_sys_paramcatalog";
				qjeCatalog.dicwherecols = new Dictionary<string, string>() { ["uid"] = c };
				qjc.Add(qjeCatalog);
				QueryJsonElement qjeParam = qjc.GetInst();
				qjeParam.table = "EnterprizeV4.tb_sys_param";
				qjeParam.jointype = "LEFT JOIN";
				qjeParam.jointable = qjeCatalog;
				// The key is a column of this block's table and the value is a column of its
				// jointable.
				qjeParam.joincols = new Dictionary<string, string>() { ["paramcatalog"] = "uid" };
				qjeParam.wherecols = w;
				qjeParam.displaycols = d;
				qjc.Add(qjeParam);
				Assert.Null(DBService.MakeSelectJoinByBlocks(qjc, out Command cmd));
				return ArsenalDBMgr.GetInst(cmd).RunQueryDataSet(cmd);
			};
			var lName = new List<string>() { "name" };

			// The LEFT JOIN still gives one row for a catalog without params, and its name is
			// DBNull.
			Assert.Equal(DBNull.Value, QueryJsonElement.GetFirstValue(fJoin(sEmpty, null, lName)));
			// There is one joined row for each of the two params of the full catalog.
			Assert.Equal(2, fJoin(sFull, null, lName).Total);
			// The where of each block is ANDed, and its columns are those of its own table, whatever
			// type the node names.
			Assert.Equal("on", QueryJsonElement.GetFirstValue(fJoin(sFull, new WhereNode("status_flag", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), 1), lName)));
			// The count comes back as a boxed long, so the int 2 would not compare equal.
			Assert.Equal(2L, QueryJsonElement.GetFirstValue(fJoin(sFull, null, new List<string>() { QueryJsonElement.COUNT("uid") })));
		}

		[Fact]
		public void QueryResponseFlattensTheFirstTable()
		{
			var dt = new DataTable();
			dt.Columns.Add("Name", typeof(string));
			dt.Columns.Add("Stamp", typeof(DateTime));
			dt.Columns.Add("Count", typeof(int));
			dt.Columns.Add("Flag", typeof(bool));
			dt.Columns.Add("Missing", typeof(string));
			// Row 0 has trailing spaces, a time with 500 ms and a DBNull. Row 1 has a DBNull time.
			dt.Rows.Add("ab  ", new DateTime(2024, 1, 5, 9, 30, 0, 500), 5, true, DBNull.Value);
			dt.Rows.Add("cd", DBNull.Value, 6, false, "m");
			var ds = new DataSet();
			ds.Tables.Add(dt);

			var qr = new QueryResponse(new QueryDataSet() { DATA = ds, Total = 10 }, new Dictionary<string, object>() { ["extra"] = "e" });
			// TotalCount is the Total given to the set (10), not the row count. CurrentCount is
			// the number of rows in the first table (2).
			Assert.Equal(new long[] { 10, 2 }, new[] { qr.TotalCount, qr.CurrentCount });
			// Strings are trimmed, times are formatted to whole seconds, ints stay ints, bools
			// become "True" text, column names are lowercased, and a DBNull column gets no key.
			Assert.Equal(new Dictionary<string, object>() { ["sn"] = 1, ["extra"] = "e", ["name"] = "ab", ["stamp"] = "2024-01-05 09:30:00", ["count"] = 5, ["flag"] = "True" }, qr.Records[0]);
			// Keys come in this order: sn, then the extra values, then the table's columns.
			// "stamp" is missing here because that cell was DBNull.
			Assert.Equal(new[] { "sn", "extra", "name", "count", "flag", "missing" }, qr.Records[1].Keys);
			Assert.Equal(2, qr.Records[1]["sn"]);
			// A DataSet with no tables gives an empty list of records, not an exception.
			Assert.Empty(new QueryResponse(new QueryDataSet() { DATA = new DataSet() }).Records);
		}

		[Fact]
		public void ExcelCellsAreReadByTheirType()
		{
			var wb = new HSSFWorkbook();
			ISheet sheet = wb.CreateSheet("types");
			IRow head = sheet.CreateRow(0);
			IRow row = sheet.CreateRow(1);
			// Cell 5 ("none") is never created, so the reader meets a gap before the last cell.
			string[] saHeads = { "text", "number", "date", "formula", "flag", "none", "last" };
			for (int i = 0; i < saHeads.Length; i++)
			{
				head.CreateCell(i).SetCellValue(saHeads[i]);
			}
			row.CreateCell(0).SetCellValue("s ");
			row.CreateCell(1).SetCellValue(2.5);
			ICell cDate = row.CreateCell(2);
			cDate.SetCellValue(new DateTime(2024, 3, 10));
			// The date style is what makes the reader treat this numeric cell as a date rather
			// than a number like cell 1.
			cDate.CellStyle = wb.CreateCellStyle();
			cDate.CellStyle.DataFormat = wb.CreateDataFormat().GetFormat("yyyy-mm-dd");
			row.CreateCell(3).SetCellFormula("\"x\"&\"y\"");
			row.CreateCell(4).SetCellValue(true);
			row.CreateCell(6).SetCellValue("end");
			// Evaluating the formulas stores their results in the workbook, which is what the
			// reader reads.
			wb.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
			// FileMode.Create does not create folders, so the temp folder must already exist under
			// the base directory.
			string sFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp", "types.xls");
			// The workbook is written again on each call, so the second read sees the changed
			// formula.
			Func<DataTable> fRead = () =>
			{
				using (var fs = new System.IO.FileStream(sFile, System.IO.FileMode.Create))
				{
					wb.Write(fs);
				}
				return ExcelHelper.GetDataTableFromExcelFile(sFile);
			};

			// Text keeps its spaces, the number becomes "2.5", the date becomes
			// DateTime.ToString() in the current culture, the string formula becomes its result,
			// the bool becomes "TRUE" and the missing cell becomes DBNull. The cell after the gap
			// is still read.
			Assert.Equal(new object[] { "s ", "2.5", new DateTime(2024, 3, 10).ToString(), "xy", "TRUE", DBNull.Value, "end" }, fRead().Rows[0].ItemArray);
			// A formula with a numeric result makes the reader throw NotImplementedException, as
			// the next assert requires.
			row.GetCell(3).SetCellFormula("1+1");
			wb.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
			Assert.Throws<NotImplementedException>(fRead);
		}

		[Fact]
		public void ErrorHelpersCarryTheDatabasesError()
		{
			// cmdOk finds no row and succeeds. cmdBad selects by a column the table lacks, so the
			// database rejects it.
			var cmdOk = Command.SetupSelectCmd(new tb_sys_org() { uid = "none" });
			var cmdBad = Command.SetupSelectCmdByParam(new tb_sys_org(), new Dictionary<string, string>() { ["nosuchcolumn"] = "1" }, null, null, false);
			// Neither run throws. The error stays on the Command, and the helpers below read it
			// from there.
			ArsenalDBMgr.GetInst(cmdOk).RunQueryDataSet(cmdOk);
			ArsenalDBMgr.GetInst(cmdBad).RunQueryDataSet(cmdBad);

			Assert.Null(DBService.GetErrorResponseMessage(DBService.GetLastErrorPack(cmdOk)));
			Assert.Null(DBService.GetLastErrorCode(cmdOk));
			// From a list, the pack of the failed command is found even though the first command
			// succeeded.
			ErrorPack ep = DBService.GetLastErrorPack(new List<Command>() { cmdOk, cmdBad });
			Assert.Equal("42703", ep.ErrorCode);
			// The response carries the database's error code as its message and the database's
			// text, which names the column, under error_description.
			CErrorResponseMessage crm = DBService.GetErrorResponseMessage(ep);
			Assert.Equal("42703", crm.message);
			Assert.Contains("nosuchcolumn", (string)crm.param["error_description"], StringComparison.Ordinal);
			Assert.Equal(DBService.GetLastErrorMessage(cmdBad), DBService.GetLastErrorMessage(new List<Command>() { cmdOk, cmdBad }));
			// An ErrorPack made from a code alone does not count as a success.
			Assert.False(new ErrorPack("code").IsSucces);
		}

		[Fact]
		public void RequestReadersTakeTheFirstBlock()
		{
			// ordercol is a JSON string nested inside the param, not an array, and qry_master has
			// two blocks.
			var crm = new CRequestMessage() { param = JObject.Parse("{ordercol:'[{\"name\":\"DESC\"}]', qry_master:[{wheredata:{a:'1'}}, {wheredata:{a:'2'}}], qry_detail:[{wheredata:{d:'3'}}]}").ToObject<Dictionary<string, object>>() };
			Assert.Equal("DESC", DBService.GetRequestOrder(crm)[0]["name"]);
			// Only the first qry_master block is read, so the "2" of the second is ignored.
			Assert.Equal("1", DBService.GetQueryMasterFirstQJEDicwherecols(crm)["a"]);
			Assert.Equal("1", DBService.GetQueryMasterFirstWhereData(crm)["a"]);
			Assert.Equal("3", DBService.GetQueryDetail(crm)["d"]);
			// A request with no such keys gives null, not an exception.
			Assert.Null(DBService.GetQueryDetail(new CRequestMessage()));
			Assert.Null(DBService.GetRequestOrder(new CRequestMessage()));
		}

		[Fact]
		public void EntityHelpersFillReadAndFilterColumns()
		{
			// "seq" is a long here while the entity's seq is an int?, and "other" is not a column
			// of tb_sys_param.
			var dt = new DataTable();
			dt.Columns.Add("uid", typeof(string));
			dt.Columns.Add("seq", typeof(long));
			dt.Columns.Add("other", typeof(string));
			dt.Rows.Add("u1", 7L, "o");
			dt.Rows.Add("u2", DBNull.Value, "o");
			List<tb_sys_param> lp = EntityHelper.FromDataTable<tb_sys_param>(dt.Rows.Cast<DataRow>().ToList());
			// 7L is converted to the int 7, and DBNull becomes null.
			Assert.Equal(new int?[] { 7, null }, lp.Select(f => f.seq));
			Assert.Equal("u2", DBService.EntityToDic(lp[1])["uid"]);
			Assert.Equal("param_value", DBService.GetRealPropertyName(typeof(tb_sys_param), "param_value"));
			Assert.Null(DBService.GetRealPropertyName(typeof(tb_sys_param), "nosuchcolumn"));

			var eb = new tb_sys_param();
			// The filter marks every column except uid and the system ones as dirty, so the select
			// below returns only the remaining four, without status_flag.
			eb.SetFullDirtyEx(EntityBaseExtension.EColumnFilter.ES_NO_SYSTEMCOLUMN_NO_UID);
			var cmd = Command.SetupSelectCmd(eb, new tb_sys_param() { uid = "none" });
			Assert.Equal(new[] { "name", "paramcatalog", "param_value", "seq" }, ArsenalDBMgr.GetInst(cmd).RunQueryDataSet(cmd).DATA.Tables[0].Columns.Cast<DataColumn>().Select(f => f.ColumnName));

			Assert.True(TypeCheckerHelper.IsNumeric(1.5m));
			// A byte is not counted as numeric, though a decimal is.
			Assert.False(TypeCheckerHelper.IsNumeric((byte)1));
			// Matches ignore case, and the * matches across the line break; one matching pattern
			// in the array is enough.
			Assert.True(TypeCheckerHelper.IndexOf("Hello\nWorld", new[] { "x", "hello*world" }));
			// The name is the prefix, fourteen digits, then ".xls".
			Assert.Matches("^Log[0-9]{14}\\.xls$", ExcelHelperParameter.MakeFileName("Log"));
			Assert.Equal(new[] { "SoldierData.dll" }, AssemblyHelper.Load(typeof(DBService).Assembly, "SoldierData.dll").Keys);
		}
	}
}

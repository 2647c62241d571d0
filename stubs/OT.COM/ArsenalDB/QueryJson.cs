// Stand-in for the outside library OT.COM.ArsenalDB: a select over blocks, one a table, the first
// block FROM and each later one joined to an earlier block.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OT.COM.LogisticsUtil;

namespace OT.COM.ArsenalDB
{
	public class QueryDataSet
	{
		public DataSet DATA { get; set; }

		/// <summary>
		/// The rows found.
		/// </summary>
		public long Total { get; set; }
	}

	public class QueryJsonElement
	{
		/// <summary>
		/// The entity's name, e.g. "EnterprizeV4.tb_sys_param".
		/// </summary>
		public string table { get; set; }

		public List<string> displaycols { get; set; }

		public WhereNode wherecols { get; set; }

		public Dictionary<string, string> dicwherecols { get; set; }

		/// <summary>
		/// "LEFT JOIN", "RIGHT JOIN", ...
		/// </summary>
		public string jointype { get; set; }

		/// <summary>
		/// The earlier block that this one joins.
		/// </summary>
		public QueryJsonElement jointable { get; set; }

		/// <summary>
		/// This block's column to the joined block's column.
		/// </summary>
		public Dictionary<string, string> joincols { get; set; }

		public bool isdistinct { get; set; }

		public string databaseinfo { get; set; }

		public string SelectInsertTable { get; set; }

		public static string COUNT(string i_sColumn)
		{
			return "COUNT(" + i_sColumn + ")";
		}

		public static object GetFirstValue(QueryDataSet i_qds)
		{
			DataTable dt = i_qds?.DATA?.Tables.Count > 0 ? i_qds.DATA.Tables[0] : null;
			return dt == null || dt.Rows.Count == 0 ? null : dt.Rows[0][0];
		}
	}

	public class QueryJsonElementCollection : List<QueryJsonElement>
	{
		public QueryJsonElement GetInst()
		{
			return new QueryJsonElement();
		}
	}

	public class QueryJson
	{
		private readonly List<Tuple<QueryJsonElement, Type>> _lBlocks = new List<Tuple<QueryJsonElement, Type>>();

		public string AddBlock(params QueryJsonElement[] i_qjeaBlocks)
		{
			foreach (QueryJsonElement qje in i_qjeaBlocks)
			{
				Type t = qje.table.GetTypeByFullNameEndWithTerm();
				if (t == null)
				{
					return "msg.entity_not_found";
				}
				_lBlocks.Add(Tuple.Create(qje, t));
			}
			return null;
		}

		/// <summary>
		/// The select list is every block's displaycols (the first table's columns when none has
		/// any); the where of all blocks is ANDed, each block's columns belonging to its own table.
		/// </summary>
		public string MakeCommand(TableInfo i_tiTable, ref Command io_cCmd)
		{
			if (_lBlocks.Count == 0)
			{
				return "msg.blocks_miss";
			}

			Func<int, Func<string, string>> fColumn = i => c => "t" + i + "." + Command.Quote(c);
			var lCols = new List<string>();
			var lWhere = new List<string>();
			var lPars = new List<object>();
			string sFrom = "";
			for (int i = 0; i < _lBlocks.Count; i++)
			{
				QueryJsonElement qje = _lBlocks[i].Item1;
				Type t = _lBlocks[i].Item2;
				string sTable = Command.Quote(t.Name) + " t" + i;
				if (i == 0)
				{
					sFrom = sTable;
				}
				else
				{
					int iJoin = qje.jointable == null ? i - 1 : _lBlocks.FindIndex(f => f.Item1 == qje.jointable);
					string sOn = qje.joincols == null || qje.joincols.Count == 0 ? "TRUE" : string.Join(" AND ", qje.joincols.Select(kv => fColumn(i)(kv.Key) + " = " + fColumn(iJoin)(kv.Value)));
					sFrom += " " + (qje.jointype ?? "LEFT JOIN") + " " + sTable + " ON " + sOn;
				}

				foreach (string c in qje.displaycols ?? new List<string>())
				{
					lCols.Add(c.StartsWith("COUNT(", StringComparison.Ordinal) ? "COUNT(" + fColumn(i)(c.Substring(6, c.Length - 7)) + ")" : fColumn(i)(c));
				}
				if (qje.wherecols != null)
				{
					lWhere.Add(qje.wherecols.ToSql(fColumn(i), t, lPars));
				}
			}

			if (lCols.Count == 0)
			{
				lCols = EntityBase.GetAllColumnName(_lBlocks[0].Item2).Select(fColumn(0)).ToList();
			}
			string sSql = "SELECT " + (_lBlocks.Any(f => f.Item1.isdistinct) ? "DISTINCT " : "") + string.Join(", ", lCols) + " FROM " + sFrom;
			if (lWhere.Count != 0)
			{
				sSql += " WHERE " + string.Join(" AND ", lWhere);
			}
			io_cCmd = Command.CreateSelect(i_tiTable?.TargetTable ?? _lBlocks[0].Item2, sSql, lPars);
			return null;
		}
	}
}

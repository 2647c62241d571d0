// Stand-in for the outside library OT.COM.ArsenalDB: a command, which becomes one parameterized
// SQL statement for PostgreSQL (tables by their class name, in the connection's search path).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace OT.COM.ArsenalDB
{
	public class TableInfo
	{
		public Type TargetTable { get; set; }

		public Dictionary<string, object> DBMeta { get; set; }

		/// <summary>
		/// When set, a delete first copies the rows that it removes into this table.
		/// </summary>
		public Type BackTable { get; set; }
	}

	public class Command
	{
		public enum EC_Type
		{
			EC_Select,
			EC_Insert,
			EC_Update,
			EC_Delete,
			EC_Direct
		}

		private EC_Type _ecKind;
		private string _sSql;
		private string _sBackupSql;
		private List<object> _lPars = new List<object>();
		private WhereNode _wnWhere;

		public static string SingleConnection { get; private set; }

		/// <summary>
		/// Entity type name to connection string.
		/// </summary>
		public static ConcurrentDictionary<string, string> TypeConnectingMap { get; } = new ConcurrentDictionary<string, string>();

		public static void SetupSingleConnection(string i_sConnection)
		{
			SingleConnection = i_sConnection;
		}

		public EC_Type CmdType { get; private set; }

		internal bool IsQuery => _ecKind == EC_Type.EC_Select || _ecKind == EC_Type.EC_Direct;

		/// <summary>
		/// The entity type of the command's table; it picks the connection.
		/// </summary>
		public Type TargetType { get; private set; }

		public bool IsSuccess { get; internal set; } = true;

		public string LastErrorCode { get; internal set; }

		public string LastErrorMsg { get; internal set; }

		/// <summary>
		/// The entity of an insert or update, with the values that the system columns got.
		/// </summary>
		public EntityBase EditData { get; private set; }

		public bool UseSQLTrim { get; set; }

		public bool NeedCount { get; set; } = true;

		/// <summary>
		/// SELECT ... FOR UPDATE.
		/// </summary>
		public bool UseUpdateFor { get; set; }

		public void ChangeCmdType(EC_Type i_ecType)
		{
			CmdType = i_ecType;
		}

		private Command(EC_Type i_ecKind, Type i_t)
		{
			_ecKind = CmdType = i_ecKind;
			TargetType = i_t;
		}

		internal static string Quote(string i_sName)
		{
			return "\"" + i_sName.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
		}

		internal static Command CreateSelect(Type i_t, string i_sSql, List<object> i_lPars)
		{
			return new Command(EC_Type.EC_Select, i_t) { _sSql = i_sSql, _lPars = i_lPars };
		}

		private static WhereNode whereOf(EntityBase i_eb)
		{
			var lNodes = i_eb?.AssignedColumns.Select(c => new WhereNode(c, WhereNode.EColumnOperation.EO_Equal, i_eb.GetType(), i_eb.GetValue(c))).ToArray();
			return lNodes == null || lNodes.Length == 0 ? null : new WhereNode(WhereNode.ENodeOperation.EO_And, lNodes);
		}

		private static Command select(Type i_t, EntityBase i_ebDisplay, WhereNode i_wnWhere, List<Tuple<string, string>> i_lOrder = null, Dictionary<string, List<string>> i_dicAliasCols = null, bool i_bDistinct = false)
		{
			var lCols = (i_ebDisplay?.DirtyColumns ?? Enumerable.Empty<string>()).ToList();
			if (lCols.Count == 0)
			{
				lCols = EntityBase.GetAllColumnName(i_t);
			}
			lCols = lCols.Select(Quote).ToList();
			if (i_dicAliasCols != null)
			{
				lCols.AddRange(i_dicAliasCols.SelectMany(kv => kv.Value.Select(a => Quote(kv.Key) + " AS " + Quote(a))));
			}

			var lPars = new List<object>();
			string sSql = "SELECT " + (i_bDistinct ? "DISTINCT " : "") + string.Join(", ", lCols) + " FROM " + Quote(i_t.Name);
			if (i_wnWhere != null)
			{
				sSql += " WHERE " + i_wnWhere.ToSql(Quote, i_t, lPars);
			}
			if (i_lOrder != null && i_lOrder.Count != 0)
			{
				sSql += " ORDER BY " + string.Join(", ", i_lOrder.Select(o => Quote(o.Item1) + (string.Equals(o.Item2, "DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC")));
			}
			return CreateSelect(i_t, sSql, lPars);
		}

		public static Command SetupSelectCmd(Type i_t, EntityBase i_ebDisplay, EntityBase i_ebWhere)
		{
			return select(i_t, i_ebDisplay, whereOf(i_ebWhere));
		}

		public static Command SetupSelectCmd(EntityBase i_ebDisplay, EntityBase i_ebWhere)
		{
			return select(i_ebDisplay.GetType(), i_ebDisplay, whereOf(i_ebWhere));
		}

		public static Command SetupSelectCmd(EntityBase i_ebDisplay, WhereNode i_wnWhere)
		{
			return select(i_ebDisplay.GetType(), i_ebDisplay, i_wnWhere);
		}

		/// <summary>
		/// Its dirty columns are selected (all when none), its assigned values filter.
		/// </summary>
		public static Command SetupSelectCmd(EntityBase i_eb)
		{
			return select(i_eb.GetType(), i_eb, whereOf(i_eb));
		}

		public static Command SetupSelectCmdByParam(EntityBase i_eb, Dictionary<string, string> i_dicWhere, List<Tuple<string, string>> i_lOrder, Dictionary<string, List<string>> i_dicAliasCols, bool i_bDistinct)
		{
			return select(i_eb.GetType(), i_eb, whereDictionary2WhereNode(i_eb.GetType(), i_dicWhere), i_lOrder, i_dicAliasCols, i_bDistinct);
		}

		/// <summary>
		/// Each pair is column = value; null when there is none.
		/// </summary>
		public static WhereNode whereDictionary2WhereNode(Type i_t, Dictionary<string, string> i_dicWhere)
		{
			if (i_dicWhere == null || i_dicWhere.Count == 0)
			{
				return null;
			}
			return new WhereNode(WhereNode.ENodeOperation.EO_And, i_dicWhere.Select(kv => new WhereNode(kv.Key, WhereNode.EColumnOperation.EO_Equal, i_t, kv.Value)).ToArray());
		}

		public static Command SetupInsertCmd(EntityBase i_eb)
		{
			return new Command(EC_Type.EC_Insert, i_eb.GetType()) { EditData = i_eb };
		}

		public static Command SetupUpdateCmd(EntityBase i_ebData, WhereNode i_wnWhere)
		{
			return new Command(EC_Type.EC_Update, i_ebData.GetType()) { EditData = i_ebData, _wnWhere = i_wnWhere };
		}

		public static Command SetupUpdateCmd(EntityBase i_ebData, EntityBase i_ebWhere)
		{
			return SetupUpdateCmd(i_ebData, whereOf(i_ebWhere));
		}

		public static Command SetupDeleteCmd(WhereNode i_wnWhere)
		{
			return SetupDeleteCmd(new TableInfo() { TargetTable = i_wnWhere.Type }, i_wnWhere);
		}

		public static Command SetupDeleteCmd(EntityBase i_eb)
		{
			return SetupDeleteCmd(new TableInfo() { TargetTable = i_eb.GetType() }, whereOf(i_eb));
		}

		public static Command SetupDeleteCmd(TableInfo i_tiTable, WhereNode i_wnWhere)
		{
			Type t = i_tiTable.TargetTable;
			var c = new Command(EC_Type.EC_Delete, t);
			string sWhere = i_wnWhere == null ? "" : " WHERE " + i_wnWhere.ToSql(Quote, t, c._lPars);
			c._sSql = "DELETE FROM " + Quote(t.Name) + sWhere;
			if (i_tiTable.BackTable != null)
			{
				string sCols = string.Join(", ", EntityBase.GetAllColumnName(i_tiTable.BackTable).Intersect(EntityBase.GetAllColumnName(t), StringComparer.OrdinalIgnoreCase).Select(Quote));
				c._sBackupSql = "INSERT INTO " + Quote(i_tiTable.BackTable.Name) + " (" + sCols + ") SELECT " + sCols + " FROM " + Quote(t.Name) + sWhere;
			}
			return c;
		}

		public static Command SetupDirectCmd(SQL.MSSQL_SQLTemplate i_tSql, Type i_t)
		{
			return new Command(EC_Type.EC_Direct, i_t) { _sSql = i_tSql.SQL };
		}

		/// <summary>
		/// The statements to run, in order, sharing the parameters. An insert or update first fills
		/// the system columns that its entity left unassigned from i_sci.
		/// </summary>
		internal List<string> ToSql(SystemColumnInfo i_sci, out List<object> o_lPars)
		{
			o_lPars = _lPars;
			switch (_ecKind)
			{
				case EC_Type.EC_Insert:
				case EC_Type.EC_Update:
					bool bInsert = _ecKind == EC_Type.EC_Insert;
					if (i_sci != null)
					{
						var dicInsert = new Dictionary<string, object>();
						var dicUpdate = new Dictionary<string, object>();
						i_sci.Fill?.Invoke(dicInsert, dicUpdate);
						Dictionary<string, object> dicSystem = bInsert ? dicInsert : dicUpdate;
						foreach (KeyValuePair<string, object> kv in (bInsert ? i_sci.InsertData : i_sci.UpdateData) ?? new Dictionary<string, object>())
						{
							dicSystem[kv.Key] = kv.Value;
						}
						foreach (string c in EntityBase.GetAllColumnName(TargetType).Where(f => !EditData.IsAssigned(f) && dicSystem.ContainsKey(f)))
						{
							EditData.SetValue(c, dicSystem[c]);
						}
					}

					var lPars = new List<object>();
					var lCols = EditData.AssignedColumns.ToList();
					lPars.AddRange(lCols.Select(c => EditData.GetValue(c)));
					o_lPars = lPars;
					if (bInsert)
					{
						return new List<string>() { "INSERT INTO " + Quote(TargetType.Name) + " (" + string.Join(", ", lCols.Select(Quote)) + ") VALUES (" + string.Join(", ", lCols.Select((c, i) => "@p" + i)) + ")" };
					}
					string sSql = "UPDATE " + Quote(TargetType.Name) + " SET " + string.Join(", ", lCols.Select((c, i) => Quote(c) + " = @p" + i));
					return new List<string>() { _wnWhere == null ? sSql : sSql + " WHERE " + _wnWhere.ToSql(Quote, TargetType, lPars) };
				case EC_Type.EC_Select:
					return new List<string>() { UseUpdateFor ? _sSql + " FOR UPDATE" : _sSql };
				default:
					return _sBackupSql == null ? new List<string>() { _sSql } : new List<string>() { _sBackupSql, _sSql };
			}
		}
	}
}

namespace OT.COM.ArsenalDB.SQL
{
	/// <summary>
	/// SQL written for SQL Server; its [bracket] quoting is read as PostgreSQL's double quotes.
	/// </summary>
	public class MSSQL_SQLTemplate
	{
		public string SQL { get; }

		public MSSQL_SQLTemplate(string i_sSql)
		{
			SQL = Regex.Replace(i_sSql, @"\[([^\]]*)\]", "\"$1\"");
		}
	}
}

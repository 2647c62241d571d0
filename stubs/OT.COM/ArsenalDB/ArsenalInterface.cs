// Stand-in for the outside library OT.COM.ArsenalDB: runs commands on PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace OT.COM.ArsenalDB
{
	/// <summary>
	/// What an insert or update puts into the system columns (uid, create_*, update_*) that its
	/// entity left unassigned: the callback's values, then InsertData or UpdateData.
	/// </summary>
	public class SystemColumnInfo
	{
		public SystemColumnInfo(Action<Dictionary<string, object>, Dictionary<string, object>> i_aFill)
		{
			Fill = i_aFill;
		}

		internal Action<Dictionary<string, object>, Dictionary<string, object>> Fill { get; }

		public Dictionary<string, object> InsertData { get; set; }

		public Dictionary<string, object> UpdateData { get; set; }
	}

	public static class ArsenalDBMgr
	{
		public static ArsenalInterface GetInst(Command i_cCmd)
		{
			return GetInst(i_cCmd, null);
		}

		/// <summary>
		/// The connection is that of the command's entity type in Command.TypeConnectingMap, else
		/// Command.SingleConnection.
		/// </summary>
		public static ArsenalInterface GetInst(Command i_cCmd, SystemColumnInfo i_sci)
		{
			return new ArsenalInterface(Command.TypeConnectingMap.TryGetValue(i_cCmd.TargetType.ToString(), out string sConnection) ? sConnection : Command.SingleConnection, i_sci);
		}
	}

	public class ArsenalInterface
	{
		/// <summary>
		/// A transaction that commands of any ArsenalInterface can run in; its connection opens at
		/// the first command, and Commit, Rollback and CloseManualTrans close it.
		/// </summary>
		public class ManualTrans
		{
			internal string Connection { get; set; }

			internal NpgsqlConnection DBConnection { get; set; }

			internal NpgsqlTransaction DBTransaction { get; set; }

			public ArsenalInterface aiDB { get; set; }

			public Command Command { get; set; }
		}

		private readonly string _sConnection;
		private readonly SystemColumnInfo _sci;

		internal ArsenalInterface(string i_sConnection, SystemColumnInfo i_sci)
		{
			_sConnection = i_sConnection;
			_sci = i_sci;
		}

		public ManualTrans GetManualTrans(Command i_cCmd)
		{
			return new ManualTrans() { Connection = _sConnection, Command = i_cCmd };
		}

		public void Commit(ManualTrans i_mt)
		{
			i_mt?.DBTransaction?.Commit();
			CloseManualTrans(i_mt);
		}

		public void Rollback(ManualTrans i_mt)
		{
			i_mt?.DBTransaction?.Rollback();
			CloseManualTrans(i_mt);
		}

		public void CloseManualTrans(ManualTrans i_mt)
		{
			if (i_mt?.DBConnection != null)
			{
				i_mt.DBTransaction.Dispose();
				i_mt.DBConnection.Dispose();
				i_mt.DBTransaction = null;
				i_mt.DBConnection = null;
			}
		}

		private static ManualTrans open(ManualTrans i_mt)
		{
			if (i_mt.DBConnection == null)
			{
				i_mt.DBConnection = new NpgsqlConnection(i_mt.Connection);
				i_mt.DBConnection.Open();
				i_mt.DBTransaction = i_mt.DBConnection.BeginTransaction();
			}
			return i_mt;
		}

		/// <summary>
		/// Runs one command; on failure the command carries the database's error code and message.
		/// A select fills o_dt.
		/// </summary>
		private int run(Command i_cCmd, ManualTrans i_mt, out DataTable o_dt)
		{
			o_dt = null;
			try
			{
				open(i_mt);
				int iAffect = 0;
				foreach (string sSql in i_cCmd.ToSql(_sci, out List<object> lPars))
				{
					using (var cmd = new NpgsqlCommand(sSql, i_mt.DBConnection, i_mt.DBTransaction))
					{
						for (int i = 0; i < lPars.Count; i++)
						{
							cmd.Parameters.AddWithValue("p" + i, lPars[i] ?? DBNull.Value);
						}
						if (!i_cCmd.IsQuery)
						{
							iAffect = cmd.ExecuteNonQuery();
							continue;
						}
						using (NpgsqlDataReader dr = cmd.ExecuteReader())
						{
							o_dt = new DataTable();
							for (int i = 0; i < dr.FieldCount; i++)
							{
								o_dt.Columns.Add(dr.GetName(i), dr.GetFieldType(i));
							}
							var oaRow = new object[dr.FieldCount];
							while (dr.Read())
							{
								dr.GetValues(oaRow);
								o_dt.Rows.Add(oaRow);
							}
						}
					}
				}
				return iAffect;
			}
			catch (Exception ex) when (ex is DbException || ex is InvalidCastException || ex is FormatException || ex is InvalidOperationException)
			{
				i_cCmd.IsSuccess = false;
				i_cCmd.LastErrorCode = ex is PostgresException pe ? pe.SqlState : ex.GetType().Name;
				i_cCmd.LastErrorMsg = ex.Message;
				return 0;
			}
		}

		public QueryDataSet RunQueryDataSet(Command i_cCmd)
		{
			return RunQueryDataSet(i_cCmd, null);
		}

		/// <summary>
		/// One table of the rows found; on error an empty set, and the command carries the error.
		/// </summary>
		public QueryDataSet RunQueryDataSet(Command i_cCmd, ManualTrans i_mt)
		{
			ManualTrans mt = i_mt ?? GetManualTrans(i_cCmd);
			run(i_cCmd, mt, out DataTable dt);
			if (i_mt == null)
			{
				Commit(mt);
			}

			var qds = new QueryDataSet() { DATA = new DataSet() };
			if (dt != null)
			{
				qds.DATA.Tables.Add(dt);
				qds.Total = dt.Rows.Count;
			}
			return qds;
		}

		/// <summary>
		/// The rows as entities of i_t, by column name; empty when nothing is found or on error.
		/// </summary>
		public List<object> RunQueryList(Type i_t, Command i_cCmd)
		{
			var lResult = new List<object>();
			QueryDataSet qds = RunQueryDataSet(i_cCmd);
			if (qds.DATA.Tables.Count != 0)
			{
				DataTable dt = qds.DATA.Tables[0];
				var lCols = dt.Columns.Cast<DataColumn>().Where(c => EntityBase.GetColumnType(i_t, c.ColumnName) != null).ToList();
				foreach (DataRow dr in dt.Rows)
				{
					var eb = (EntityBase)Activator.CreateInstance(i_t);
					foreach (DataColumn c in lCols.Where(f => !(dr[f] is DBNull)))
					{
						eb.SetValue(c.ColumnName, dr[c]);
					}
					lResult.Add(eb);
				}
			}
			return lResult;
		}

		public List<T> RunQueryList<T>(Command i_cCmd) where T : EntityBase, new()
		{
			return RunQueryList(typeof(T), i_cCmd).Cast<T>().ToList();
		}

		public T RunQuerySingleORM<T>(Command i_cCmd) where T : EntityBase, new()
		{
			return RunQueryList<T>(i_cCmd).FirstOrDefault();
		}

		public int RunEditSingleCmd(Command i_cCmd)
		{
			return RunEditCmds(new List<Command>() { i_cCmd });
		}

		/// <summary>
		/// Runs the commands in one transaction of their own, committed when all succeed.
		/// </summary>
		public int RunEditCmds(List<Command> i_lcCmds)
		{
			ManualTrans mt = GetManualTrans(null);
			int iAffect = RunEditCmds(i_lcCmds, mt);
			if (i_lcCmds.All(f => f == null || f.IsSuccess))
			{
				Commit(mt);
			}
			else
			{
				Rollback(mt);
			}
			return iAffect;
		}

		/// <summary>
		/// The rows affected, in sum; the first command that fails stops the rest and carries the
		/// error.
		/// </summary>
		public int RunEditCmds(List<Command> i_lcCmds, ManualTrans i_mt)
		{
			int iAffect = 0;
			foreach (Command c in i_lcCmds.Where(f => f != null))
			{
				iAffect += run(c, i_mt, out _);
				if (!c.IsSuccess)
				{
					break;
				}
			}
			return iAffect;
		}
	}
}

// Stand-in for the outside library OT.COM.ArsenalDB: the table and column attributes of the
// entities and their readers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OT.COM.ArsenalDB
{
	public class ForeignRelation
	{
		/// <summary>
		/// The class name of the referenced table.
		/// </summary>
		public string ForeignTable { get; set; }

		/// <summary>
		/// This table's column to the referenced column.
		/// </summary>
		public Dictionary<string, string> Pars { get; set; } = new Dictionary<string, string>();
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class TableMiscAttribute : Attribute
	{
		public class TableMiscData
		{
			public string TABLE_CATALOG { get; set; }

			public Dictionary<string, ForeignRelation> ForeignRelations { get; } = new Dictionary<string, ForeignRelation>();
		}

		public TableMiscData Data { get; } = new TableMiscData();

		/// <param name="i_sCatalog">The catalog that picks the connection.</param>
		/// <param name="i_saForeignKeys">Each "column:table.column", e.g. "paramcatalog:tb_sys_paramcatalog.uid".</param>
		public TableMiscAttribute(string i_sCatalog, params string[] i_saForeignKeys)
		{
			Data.TABLE_CATALOG = i_sCatalog;
			foreach (string sKey in i_saForeignKeys)
			{
				string[] saParts = sKey.Split(':', '.');
				var fr = new ForeignRelation() { ForeignTable = saParts[1] };
				fr.Pars.Add(saParts[0], saParts[2]);
				Data.ForeignRelations.Add("FK_" + saParts[0], fr);
			}
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class ColumnMiscAttribute : Attribute
	{
		public class ColumnMiscData
		{
			public string COLUMN_NAME { get; set; }
		}

		public ColumnMiscData Data { get; } = new ColumnMiscData();

		public ColumnMiscAttribute(string i_sColumnName)
		{
			Data.COLUMN_NAME = i_sColumnName;
		}
	}

	public static class EntityUtil
	{
		public static T GetClassAttribute<T>(Type i_t) where T : Attribute
		{
			return i_t?.GetCustomAttribute<T>();
		}

		public static T GetPropertyAttribute<T>(PropertyInfo i_pi) where T : Attribute
		{
			return i_pi?.GetCustomAttribute<T>();
		}
	}
}

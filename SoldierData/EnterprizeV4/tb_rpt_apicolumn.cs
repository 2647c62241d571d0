/*
 * Maps one row of the EnterprizeV4.tb_rpt_apicolumn table onto an EntityBase subclass whose
 * properties hold no fields of their own. Each property reads and writes through GetValue and
 * SetValue under its column-name string, so the values live in state kept by EntityBase and the
 * property only casts them to a type.
 */
using System;
using OT.COM.ArsenalDB;

namespace SoldierData.EnterprizeV4
{
	[TableMisc("EnterprizeV4")]
	public class tb_rpt_apicolumn : EntityBase
	{
		/// <summary>
		/// Schema-qualified name made of the TableMisc schema argument, a dot and the class name;
		/// renaming the class or the schema without changing this string leaves the two
		/// disagreeing.
		/// </summary>
		public const string TABLENAME = "EnterprizeV4.tb_rpt_apicolumn";

		[ColumnMisc("uid")]
		public string uid { get { return (string)GetValue("uid"); } set { SetValue("uid", value); } }

		[ColumnMisc("api_uid")]
		public string api_uid { get { return (string)GetValue("api_uid"); } set { SetValue("api_uid", value); } }

		[ColumnMisc("name")]
		public string name { get { return (string)GetValue("name"); } set { SetValue("name", value); } }

		[ColumnMisc("column_type")]
		public string column_type { get { return (string)GetValue("column_type"); } set { SetValue("column_type", value); } }

		[ColumnMisc("remark")]
		public string remark { get { return (string)GetValue("remark"); } set { SetValue("remark", value); } }

		[ColumnMisc("trans_default")]
		public string trans_default { get { return (string)GetValue("trans_default"); } set { SetValue("trans_default", value); } }

		[ColumnMisc("create_date")]
		public DateTime? create_date { get { return (DateTime?)GetValue("create_date"); } set { SetValue("create_date", value); } }

		[ColumnMisc("create_org_uid")]
		public string create_org_uid { get { return (string)GetValue("create_org_uid"); } set { SetValue("create_org_uid", value); } }

		[ColumnMisc("create_user_uid")]
		public string create_user_uid { get { return (string)GetValue("create_user_uid"); } set { SetValue("create_user_uid", value); } }

		[ColumnMisc("update_date")]
		public DateTime? update_date { get { return (DateTime?)GetValue("update_date"); } set { SetValue("update_date", value); } }

		[ColumnMisc("update_org_uid")]
		public string update_org_uid { get { return (string)GetValue("update_org_uid"); } set { SetValue("update_org_uid", value); } }

		[ColumnMisc("update_user_uid")]
		public string update_user_uid { get { return (string)GetValue("update_user_uid"); } set { SetValue("update_user_uid", value); } }
	}
}

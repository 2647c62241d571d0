/*
 * Maps a row of EnterprizeV4.tb_sys_manuallog, holding a program_uid, an action_name, a message
 * and a remark plus the create and update audit columns, onto an EntityBase subclass. Each
 * property is a typed view of a value stored by EntityBase under its column name.
 */
using System;
using OT.COM.ArsenalDB;

namespace SoldierData.EnterprizeV4
{
	[TableMisc("EnterprizeV4")]
	public class tb_sys_manuallog : EntityBase
	{
		/// <summary>
		/// Equals the TableMisc schema, a dot and the class name.
		/// </summary>
		public const string TABLENAME = "EnterprizeV4.tb_sys_manuallog";

		[ColumnMisc("uid")]
		public string uid { get { return (string)GetValue("uid"); } set { SetValue("uid", value); } }

		[ColumnMisc("program_uid")]
		public string program_uid { get { return (string)GetValue("program_uid"); } set { SetValue("program_uid", value); } }

		[ColumnMisc("message")]
		public string message { get { return (string)GetValue("message"); } set { SetValue("message", value); } }

		[ColumnMisc("remark")]
		public string remark { get { return (string)GetValue("remark"); } set { SetValue("remark", value); } }

		[ColumnMisc("action_name")]
		public string action_name { get { return (string)GetValue("action_name"); } set { SetValue("action_name", value); } }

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

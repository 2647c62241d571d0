/*
 * Maps a row of EnterprizeV4.tb_sys_role, a name and a status_flag plus audit columns, onto an
 * EntityBase subclass; its uid is the column that tb_sys_user2role's TableMisc pairs with
 * role_uid. Each property reads and writes by column name through GetValue and SetValue.
 */
using System;
using OT.COM.ArsenalDB;

namespace SoldierData.EnterprizeV4
{
	[TableMisc("EnterprizeV4")]
	public class tb_sys_role : EntityBase
	{
		/// <summary>
		/// Schema, a dot and the class name.
		/// </summary>
		public const string TABLENAME = "EnterprizeV4.tb_sys_role";

		[ColumnMisc("uid")]
		public string uid { get { return (string)GetValue("uid"); } set { SetValue("uid", value); } }

		[ColumnMisc("name")]
		public string name { get { return (string)GetValue("name"); } set { SetValue("name", value); } }

		[ColumnMisc("status_flag")]
		public int? status_flag { get { return (int?)GetValue("status_flag"); } set { SetValue("status_flag", value); } }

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

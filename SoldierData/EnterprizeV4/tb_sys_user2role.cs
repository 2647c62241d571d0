/*
 * Maps a row of EnterprizeV4.tb_sys_user2role onto an EntityBase subclass that links a user_uid to
 * a role_uid with a status_flag, plus audit columns. Each property is a typed view over values
 * EntityBase keeps by column name.
 */
using System;
using OT.COM.ArsenalDB;

namespace SoldierData.EnterprizeV4
{
	/// <summary>
	/// Two column:table.column pairs follow the schema: user_uid with tb_sys_user.uid and role_uid
	/// with tb_sys_role.uid.
	/// </summary>
	[TableMisc("EnterprizeV4", "user_uid:tb_sys_user.uid", "role_uid:tb_sys_role.uid")]
	public class tb_sys_user2role : EntityBase
	{
		public const string TABLENAME = "EnterprizeV4.tb_sys_user2role";

		[ColumnMisc("uid")]
		public string uid { get { return (string)GetValue("uid"); } set { SetValue("uid", value); } }

		[ColumnMisc("user_uid")]
		public string user_uid { get { return (string)GetValue("user_uid"); } set { SetValue("user_uid", value); } }

		[ColumnMisc("role_uid")]
		public string role_uid { get { return (string)GetValue("role_uid"); } set { SetValue("role_uid", value); } }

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

/*
 * Maps a row of EnterprizeV4.tb_sys_user, an account string plus the create and update audit
 * columns, onto an EntityBase subclass; its uid is the column that tb_sys_user2role's TableMisc
 * pairs with user_uid. Properties read and write by column name through GetValue and SetValue.
 */
using System;
using OT.COM.ArsenalDB;

namespace SoldierData.EnterprizeV4
{
	[TableMisc("EnterprizeV4")]
	public class tb_sys_user : EntityBase
	{
		/// <summary>
		/// Schema, a dot and the class name.
		/// </summary>
		public const string TABLENAME = "EnterprizeV4.tb_sys_user";

		[ColumnMisc("uid")]
		public string uid { get { return (string)GetValue("uid"); } set { SetValue("uid", value); } }

		[ColumnMisc("account")]
		public string account { get { return (string)GetValue("account"); } set { SetValue("account", value); } }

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

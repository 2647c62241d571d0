/*
 * Maps a row of EnterprizeV4.tb_sys_dblock, which ties a program_uid and a table_uid to a set of
 * lock_ columns, onto an EntityBase subclass. Every property reads and writes through GetValue and
 * SetValue keyed by its column name. The lock_update_ columns are stored apart from the ordinary
 * update_ audit columns, so setting one group leaves the other untouched.
 */
using System;
using OT.COM.ArsenalDB;

namespace SoldierData.EnterprizeV4
{
	[TableMisc("EnterprizeV4")]
	public class tb_sys_dblock : EntityBase
	{
		/// <summary>
		/// Same schema, dot and class name form as the other entities; this class's TableMisc
		/// carries no column-to-table pairs, so program_uid and table_uid are plain strings to it.
		/// </summary>
		public const string TABLENAME = "EnterprizeV4.tb_sys_dblock";

		[ColumnMisc("uid")]
		public string uid { get { return (string)GetValue("uid"); } set { SetValue("uid", value); } }

		[ColumnMisc("program_uid")]
		public string program_uid { get { return (string)GetValue("program_uid"); } set { SetValue("program_uid", value); } }

		[ColumnMisc("table_uid")]
		public string table_uid { get { return (string)GetValue("table_uid"); } set { SetValue("table_uid", value); } }

		[ColumnMisc("lock_cust_desc")]
		public string lock_cust_desc { get { return (string)GetValue("lock_cust_desc"); } set { SetValue("lock_cust_desc", value); } }

		[ColumnMisc("lock_ip")]
		public string lock_ip { get { return (string)GetValue("lock_ip"); } set { SetValue("lock_ip", value); } }

		[ColumnMisc("lock_hostname")]
		public string lock_hostname { get { return (string)GetValue("lock_hostname"); } set { SetValue("lock_hostname", value); } }

		[ColumnMisc("lock_uid")]
		public string lock_uid { get { return (string)GetValue("lock_uid"); } set { SetValue("lock_uid", value); } }

		[ColumnMisc("lock_update_date")]
		public DateTime? lock_update_date { get { return (DateTime?)GetValue("lock_update_date"); } set { SetValue("lock_update_date", value); } }

		[ColumnMisc("lock_update_org_uid")]
		public string lock_update_org_uid { get { return (string)GetValue("lock_update_org_uid"); } set { SetValue("lock_update_org_uid", value); } }

		[ColumnMisc("lock_update_user_uid")]
		public string lock_update_user_uid { get { return (string)GetValue("lock_update_user_uid"); } set { SetValue("lock_update_user_uid", value); } }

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

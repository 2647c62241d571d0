/*
 * Serves as a generic base for data services over one entity type T: MainTable is derived from
 * typeof(T), and each public operation hands the request to commonEditor or simpleRead with a tag
 * string and one of five delegate properties that build the commands. The Default methods build
 * those commands for MainTable from the request's JArray through getAddListCommand,
 * getQryListCommand, getUpdListCommand or getDelListCommand, returning the message string and
 * passing the commands out. copyCommandGeneratorDefault strips each row's uid and then runs the
 * create default.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using OT.COM.ArsenalDB;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;

namespace CounsellorBL
{
	/// <summary>
	/// Create, read, update, delete and copy of the rows of T, each through its settable command
	/// generator.
	/// </summary>
	public abstract class ModelDataTemplate<T> : DBService where T : EntityBase, new()
	{
		public override string MainTable
		{
			get
			{
				// Computed on every read from typeof(T), so each closed ModelDataTemplate<T>
				// reports the main table of its own entity type.
				return GetMainTableName(typeof(T));
			}
		}

		protected DG_GenerateEditCommand dgCreateCommandGenerator { get; set; }

		protected DG_GenerateReadCommand dgReadCommandGenerator { get; set; }

		protected DG_GenerateEditCommand dgUpdateCommandGenerator { get; set; }

		protected DG_GenerateEditCommand dgDeleteCommandGenerator { get; set; }

		protected DG_GenerateEditCommand dgCopyCommandGenerator { get; set; }

		protected string createSingleCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
		{
			o_lcCmds = getAddListCommand(i_crmInput, i_jaData, MainTable, out string sMsg);
			return sMsg;
		}

		/// <summary>
		/// All columns but the create ones, by the first qry_master block.
		/// </summary>
		protected string readCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out Command o_cCmd)
		{
			// FirstOrDefault keeps only the first command built, and leaves o_cCmd null when none
			// is built.
			o_cCmd = getQryListCommand(i_jaData, MainTable, out string sMsg, null, false, true).FirstOrDefault();
			return sMsg;
		}

		protected string updateSingleCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
		{
			o_lcCmds = getUpdListCommand(i_crmInput, i_jaData, MainTable, i_saQryContainKeys, out string sMsg);
			return sMsg;
		}

		protected string deleteSingleCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
		{
			o_lcCmds = getDelListCommand(i_crmInput, i_jaData, MainTable, i_saQryContainKeys, out string sMsg);
			return sMsg;
		}

		/// <summary>
		/// The copies arrive as add_master rows do, and get new uids.
		/// </summary>
		protected string copyCommandGeneratorDefault(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys)
		{
			// Removes the uid key in place from each element's data object, so the caller's JArray
			// is changed; an element whose data is missing or not an object passes through as it
			// is. For example {"data":{"uid":"a1","name":"x"}} becomes {"data":{"name":"x"}}.
			foreach (JToken jt in i_jaData)
			{
				(jt["data"] as JObject)?.Remove("uid");
			}
			return createSingleCommandGeneratorDefault(i_crmInput, i_jaData, i_sSessionUser, out o_lcCmds, i_saQryContainKeys);
		}

		public CResponseMessage Create(CRequestMessage i_crmInput)
		{
			return commonEditor(i_crmInput, "add_master", dgCreateCommandGenerator);
		}

		public CResponseMessage Read(CRequestMessage i_crmInput)
		{
			return simpleRead(i_crmInput, dgReadCommandGenerator);
		}

		public CResponseMessage Update(CRequestMessage i_crmInput)
		{
			return commonEditor(i_crmInput, "upd_master", dgUpdateCommandGenerator);
		}

		public CResponseMessage Delete(CRequestMessage i_crmInput)
		{
			return commonEditor(i_crmInput, "del_master", dgDeleteCommandGenerator);
		}

		public CResponseMessage Copy(CRequestMessage i_crmInput)
		{
			return commonEditor(i_crmInput, "cpy_master", dgCopyCommandGenerator);
		}
	}
}

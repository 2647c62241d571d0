using System;
using System.Collections.Generic;
using CounsellorBL.BLStructure;
using log4net;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;

namespace CounsellorBL
{
	/// <summary>
	/// Base of the services: the request, the logger, the program's folder and the memory cache
	/// that the start hands over.
	/// </summary>
	public abstract class ServiceBase
	{
		/// <summary>
		/// The program's folder, ending with a separator.
		/// </summary>
		public static string RootPath { get; set; }

		/// <summary>
		/// The start's service provider, one for all services.
		/// </summary>
		public static ControllDataPack ControllData { get; set; }

		public CRequestMessage OriRequest { get; set; }

		public ILog Logger { get; }

		protected ServiceBase()
		{
			Logger = LogManager.GetLogger(GetType());
		}

		public static IMemoryCache GetMemoryCache()
		{
			return ControllData?.MemoryCache;
		}

		public abstract FileUploadInfo GetFileUploadInfo();

		/// <summary>
		/// A param of the request as string, or null.
		/// </summary>
		protected static string _fetchString(CRequestMessage i_crm, string i_sKey)
		{
			return i_crm?.param != null && i_crm.param.ContainsKey(i_sKey) ? i_crm.param[i_sKey]?.ToString() : null;
		}

		protected static string GetRequestProgramID(CRequestMessage i_crm)
		{
			return i_crm?.module;
		}

		protected static string GetRequestMessage(Dictionary<string, object> i_dicItem)
		{
			return JsonConvert.SerializeObject(i_dicItem);
		}

		/// <summary>
		/// The array of param i_sKey (none for a null key) and the session of customparam "sessionuser".
		/// </summary>
		protected static string getCommonParameter(CRequestMessage i_crm, string i_sKey, out JArray o_jaData, out tb_sys_session o_sSession, bool i_bKeyMustExist)
		{
			o_jaData = null;
			o_sSession = null;
			if (i_crm?.param == null || (i_sKey != null && i_bKeyMustExist && !i_crm.param.ContainsKey(i_sKey)))
			{
				return "msg.param_not_expected";
			}

			if (i_sKey != null && i_crm.param.ContainsKey(i_sKey))
			{
				o_jaData = i_crm.param[i_sKey] as JArray;
			}
			if (i_crm.customparam != null && i_crm.customparam.ContainsKey("sessionuser"))
			{
				o_sSession = i_crm.customparam["sessionuser"] as tb_sys_session;
			}
			return null;
		}

		protected static string JProperty2Dic(JObject i_joData, ref Dictionary<string, object> io_dicData)
		{
			if (i_joData == null || io_dicData == null)
			{
				return "msg.param_not_expected";
			}

			foreach (JProperty jp in i_joData.Properties())
			{
				io_dicData[jp.Name] = jp.Value.ToObject<object>();
			}
			return null;
		}
	}
}

// Stand-in for the outside library OT.COM.SignalerMessage: the request and answer messages that the
// back end's services take and give.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace OT.COM.SignalerMessage
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum EResponseResult
	{
		ER_OK,
		ER_ERROR
	}

	public class CRequestMessage
	{
		public string token { get; set; }

		public string module { get; set; }

		public string clientip { get; set; }

		public string cleinthostsname { get; set; }

		public Dictionary<string, object> param { get; set; } = new Dictionary<string, object>();

		public Dictionary<string, object> customparam { get; set; }
	}

	public class CResponseMessage
	{
		public CResponseMessage(CRequestMessage i_crmRequest)
		{
		}

		public EResponseResult result { get; set; }

		public string message { get; set; }

		public Dictionary<string, object> param { get; } = new Dictionary<string, object>();
	}

	public class CErrorResponseMessage : CResponseMessage
	{
		public CErrorResponseMessage(string i_sCode, CRequestMessage i_crmRequest) : base(i_crmRequest)
		{
			result = EResponseResult.ER_ERROR;
			message = i_sCode;
		}
	}

	public class CSuccessResponseMessage : CResponseMessage
	{
		public CSuccessResponseMessage(string i_sMessage, CRequestMessage i_crmRequest) : base(i_crmRequest)
		{
			result = EResponseResult.ER_OK;
			message = i_sMessage;
		}
	}
}

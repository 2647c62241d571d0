// Stand-in for the SMS gateway that PhoneMessageSenderHelper calls (the setting SMSURL points at it):
// kotsmsapi-1.php keeps a message and answers "kmsgid=<its number>"; msgstatus.php answers the
// status of a kmsgid that it holds, and an error for one that it does not.
// Run: dotnet run --project stubs/SmsGateway -- --urls http://127.0.0.1:5081
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SmsGateway
{
	public static class SmsGatewayProgram
	{
		public static void Main(string[] args)
		{
			Build(args).Run();
		}

		public static WebApplication Build(string[] args)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			WebApplication app = WebApplication.CreateBuilder(args).Build();
			var dicMessages = new ConcurrentDictionary<string, string>();
			int iLast = 0;

			// The message body comes URL-encoded in code page 950.
			app.MapGet("/kotsmsapi-1.php", (HttpContext hc) =>
			{
				var nvc = HttpUtility.ParseQueryString(hc.Request.QueryString.Value, Encoding.GetEncoding(950));
				string sID = Interlocked.Increment(ref iLast).ToString(System.Globalization.CultureInfo.InvariantCulture);
				dicMessages[sID] = nvc["dstaddr"] + ": " + nvc["smbody"];
				return "kmsgid=" + sID;
			});
			app.MapGet("/msgstatus.php", (string kmsgid) => kmsgid != null && dicMessages.ContainsKey(kmsgid) ? "statusstr=DELIVRD" : "statusstr=ERROR, no message " + kmsgid);
			return app;
		}
	}
}

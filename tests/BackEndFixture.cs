using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using CounsellorBL;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SmsGateway;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Starts the back end (which runs TestService.Fix) on a loopback port and the SMS gateway's
	/// stand-in on the address of the SMSURL setting; all tests share them and run one at a time.
	/// </summary>
	public sealed class BackEndFixture : IDisposable
	{
		public const string Url = "http://127.0.0.1:5090";

		private readonly WebApplication _app;
		private readonly WebApplication _sms;
		private static readonly HttpClient _client = new HttpClient();

		public BackEndFixture()
		{
			_app = Program.Build(new[] { "--urls", Url });
			_app.StartAsync().Wait();
			_sms = SmsGatewayProgram.Build(new[] { "--urls", CustomizeDBMgr.SettingData["SMSURL"] });
			_sms.StartAsync().Wait();
		}

		public void Dispose()
		{
			_app.StopAsync().Wait();
			_sms.StopAsync().Wait();
		}

		public static JObject Post(string i_sPath, object i_oBody)
		{
			var content = new StringContent(JsonConvert.SerializeObject(i_oBody), Encoding.UTF8, "application/json");
			return JObject.Parse(_client.PostAsync(Url + i_sPath, content).Result.Content.ReadAsStringAsync().Result);
		}

		/// <summary>
		/// Runs SQL on OPMS2 (parameters @p0, @p1, ...) and gives its rows.
		/// </summary>
		public static List<object[]> Sql(string i_sSql, params object[] i_oaPars)
		{
			var lRows = new List<object[]>();
			using (var conn = new NpgsqlConnection(CustomizeDBMgr.VirtualConnections["EnterprizeV4"]))
			{
				conn.Open();
				using (var cmd = new NpgsqlCommand(i_sSql, conn))
				{
					for (int i = 0; i < i_oaPars.Length; i++)
					{
						cmd.Parameters.AddWithValue("p" + i, i_oaPars[i]);
					}
					using (NpgsqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							var oaRow = new object[dr.FieldCount];
							dr.GetValues(oaRow);
							lRows.Add(oaRow);
						}
					}
				}
			}
			return lRows;
		}

		/// <summary>
		/// A tb_sys_session row of the Admin user, last updated at i_dtUpdate; its uid is the token.
		/// </summary>
		public static string NewSession(DateTime i_dtUpdate)
		{
			string sToken = Guid.NewGuid().ToString();
			Sql("INSERT INTO tb_sys_session (uid, update_date, update_user_uid, update_org_uid) VALUES (@p0, @p1, '3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8', '001')", sToken, i_dtUpdate);
			return sToken;
		}
	}

	[CollectionDefinition("BackEnd")]
	public class BackEndCollection : ICollectionFixture<BackEndFixture>
	{
	}
}

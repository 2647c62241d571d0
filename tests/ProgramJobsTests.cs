/*
 * Drives the back end from end to end. Most tests post lenient JSON to the running program and
 * then check the tables with the fixture's Sql. Others build a service directly and call its
 * methods under a guest session. Together they cover the launch fix, token checks and session
 * renewal, the create, read, update, copy, delete, upload and row-lock actions of
 * FileUploadService, the rollback of a failing batch, and the import, export and detail delegates
 * of the table templates. Tokens come from NewSession rows of the Admin user, so writes are
 * expected to be stamped with that user's uid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CounsellorBL;
using Newtonsoft.Json.Linq;
using OT.COM.ArsenalDB;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;
using Xunit;
using static BackEnd.Tests.BackEndFixture;

namespace BackEnd.Tests
{
	/// <summary>
	/// Through the running program, or through the services as the program joins them.
	/// </summary>
	[Collection("BackEnd")]
	public class ProgramJobsTests
	{
		/// <summary>
		/// The update_user_uid that NewSession writes. The asserts below expect both token sessions
		/// and guest sessions to stamp writes with it.
		/// </summary>
		private const string ADMIN = "3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8";

		/// <summary>
		/// A request as lenient JSON (unquoted names, single quotes), with {0} for the token.
		/// </summary>
		private static JObject post(string i_sPath, string i_sJson, string i_sToken = null)
		{
			// string.Replace treats a null token as empty, so "{0}" is removed when there is no
			// token.
			return Post(i_sPath, JObject.Parse(i_sJson.Replace("{0}", i_sToken, StringComparison.Ordinal)));
		}

		/// <summary>
		/// Sets OriRequest and a guest session on the service, so its methods can be called
		/// directly without a token; the calls below use it before each service call.
		/// </summary>
		private static CRequestMessage guestRequest(DBService i_svc, string i_sParam)
		{
			var crm = new CRequestMessage() { module = "test", param = JObject.Parse(i_sParam).ToObject<Dictionary<string, object>>() };
			i_svc.OriRequest = crm;
			i_svc.SetupGuestSession(crm);
			return crm;
		}

		[Fact]
		public void LaunchFixAddsWhatIsMissingAndKeepsItOnTheNextLaunch()
		{
			string sApi = Guid.NewGuid().ToString();
			// Gives a new api only an 'amount' column, so that the launch fix has a
			// 'reserve_space' column to add.
			Sql("INSERT INTO tb_rpt_apicolumn (uid, api_uid, name) VALUES (@p0, @p1, 'amount')", Guid.NewGuid().ToString(), sApi);
			// SYSTEM_LAUNCH must be written at or after this time by the launches below.
			DateTime dtLaunch = DateTime.Now.AddSeconds(-1);

			// The start ran the first launch; this is the next one, then one more.
			Assert.Null(new TestService().Fix());
			// There are still three system_flag params after another launch, so the fix does not
			// add duplicates.
			Assert.Equal(3, Sql("SELECT 1 FROM tb_sys_param p JOIN tb_sys_paramcatalog c ON c.uid = p.paramcatalog WHERE c.name = 'system_flag'").Count);
			Assert.Null(new TestService().Fix());

			var lSettings = Sql("SELECT name, key_value FROM tb_sys_system_setting").ToDictionary(f => (string)f[0], f => f[1] as string);
			foreach (string s in new[] { "SYSTEMERROR_MAIL", "REPORTLOG_MAILLIST", "REPORTLOG_ACTIVETIME", "ADINTELOG_MAILLIST", "ADINTELOG_ACTIVETIME", "RPTLOGMAIL_LASTTIME", "ADINTEMAIL_LASTTIME" })
			{
				Assert.True(lSettings.ContainsKey(s), s);
			}
			Assert.True(DateTime.Parse(lSettings["SYSTEM_LAUNCH"]) >= dtLaunch);
			// The launches must leave exactly 18 distinct zh-Hant names with these prefixes.
			Assert.Equal(18, Sql("SELECT DISTINCT name FROM tb_sys_translation WHERE language = 'zh-Hant' AND (name LIKE 'rpt.%' OR name LIKE 'msg.rpt.%' OR name LIKE 'menu.%' OR name LIKE 'common.%' OR name LIKE 'system_flag.%')").Count);
			var lParams = Sql("SELECT c.name, p.name FROM tb_sys_param p JOIN tb_sys_paramcatalog c ON c.uid = p.paramcatalog WHERE c.name IN ('success_flag', 'rpt.operation_type', 'common.timerange', 'system_flag')");
			Assert.Equal(10, lParams.Count);
			Assert.Equal(new[] { "system_flag.nonsystem", "system_flag.runtime", "system_flag.system" }, lParams.Where(f => (string)f[0] == "system_flag").Select(f => (string)f[1]).OrderBy(f => f));
			// After three launches the column was added exactly once.
			Assert.Single(Sql("SELECT 1 FROM tb_rpt_apicolumn WHERE api_uid = @p0 AND name = 'reserve_space'", sApi));
		}

		[Fact]
		public void ReachAnswersWithoutToken()
		{
			// TestService/Action answers without a token.
			JObject jo = post("/TestService/Action", "{}");
			Assert.Equal("ER_OK", (string)jo["result"]);
			Assert.StartsWith("Reach.", (string)jo["message"], StringComparison.Ordinal);
		}

		[Fact]
		public void TokenCheckRefusesMissingUnknownAndExpiredSessionsAndRenewsValidOnes()
		{
			const string READ = "{token:'{0}', param:{qry_master:[{wheredata:{}}]}}";
			int iExpire = int.Parse(CustomizeDBMgr.SettingData["TOKEN_EXP_MINUTE"]);
			// With no token the request is refused before the session is looked up.
			Assert.Equal("msg.token_miss", (string)post("/FileUploadService/Read", "{param:{qry_master:[{wheredata:{}}]}}")["message"]);
			Assert.Equal("msg.session_not_exist", (string)post("/FileUploadService/Read", READ, Guid.NewGuid().ToString())["message"]);
			// A session that went one minute past TOKEN_EXP_MINUTE since its update is refused.
			Assert.Equal("msg.session_expire", (string)post("/FileUploadService/Read", READ, NewSession(DateTime.Now.AddMinutes(-iExpire - 1)))["message"]);

			// A session one minute inside the limit is accepted, and the next assert checks that
			// its update_date is moved to the present.
			string sToken = NewSession(DateTime.Now.AddMinutes(-iExpire + 1));
			Assert.Equal("ER_OK", (string)post("/FileUploadService/Read", READ, sToken)["result"]);
			Assert.True((DateTime)Sql("SELECT update_date FROM tb_sys_session WHERE uid = @p0", sToken)[0][0] > DateTime.Now.AddMinutes(-1));
		}

		[Fact]
		public void TableRowsAreCreatedReadUpdatedCopiedAndDeleted()
		{
			string sToken = NewSession(DateTime.Now);
			string sModule = Guid.NewGuid().ToString();
			string sHead = "{token:'{0}', module:'" + sModule + "', param:";

			// Two rows give an affectcount of 4. 'old' sets its own create_date, while 'new'
			// leaves the column to the service.
			JObject jo = post("/FileUploadService/Create", sHead + "{add_master:[{data:{module:'" + sModule + "', name:'old', create_date:'2020-01-01 00:00:00'}}, {data:{module:'" + sModule + "', name:'new'}}]}}", sToken);
			Assert.Equal(4, (int)jo["param"]["affectcount"]);
			var lRows = Sql("SELECT uid, create_user_uid FROM tb_sys_uploadlog WHERE module = @p0 AND name = 'new'", sModule);
			// The creator is stamped from the token's session, not from the request data.
			Assert.Equal(ADMIN, lRows[0][1]);
			string sUid = (string)lRows[0][0];
			Assert.Contains(sUid, jo["param"]["uid"].Values<string>());

			// Reads by module, so only this test's two rows are counted.
			JToken jtData = post("/FileUploadService/Read", sHead + "{qry_master:[{wheredata:{module:'" + sModule + "'}}]}}", sToken)["param"]["data"];
			Assert.Equal(2, (int)jtData["TotalCount"]);
			Assert.Equal(new[] { "new", "old" }, jtData["Records"].Select(f => (string)f["name"]));
			// sn numbers the returned rows from 1.
			Assert.Equal(1, (int)jtData["Records"][0]["sn"]);

			Assert.Equal("ER_OK", (string)post("/FileUploadService/Update", sHead + "{upd_master:[{wheredata:{uid:'" + sUid + "'}, data:{path:'p2'}}]}}", sToken)["result"]);
			Assert.Equal("p2", Sql("SELECT path FROM tb_sys_uploadlog WHERE uid = @p0", sUid)[0][0]);
			// An update whose wheredata selects by name rather than uid is refused.
			Assert.Equal("msg.param_not_expected", (string)post("/FileUploadService/Update", sHead + "{upd_master:[{wheredata:{name:'new'}, data:{path:'p3'}}]}}", sToken)["message"]);
			// A create with a column that is not in the table is refused.
			Assert.Equal("msg.param_not_expected", (string)post("/FileUploadService/Create", sHead + "{add_master:[{data:{module:'" + sModule + "', nosuchcolumn:'x'}}]}}", sToken)["message"]);

			// The source row's uid is given in data, and the copy gets a uid of its own, as the
			// next assert checks.
			jo = post("/FileUploadService/Copy", sHead + "{cpy_master:[{data:{uid:'" + sUid + "', module:'" + sModule + "', name:'copy'}}]}}", sToken);
			Assert.Equal("ER_OK", (string)jo["result"]);
			Assert.Single(Sql("SELECT 1 FROM tb_sys_uploadlog WHERE module = @p0 AND name = 'copy' AND uid <> @p1", sModule, sUid));

			Assert.Equal("ER_OK", (string)post("/FileUploadService/Delete", sHead + "{del_master:[{wheredata:{uid:'" + sUid + "'}}]}}", sToken)["result"]);
			Assert.Empty(Sql("SELECT 1 FROM tb_sys_uploadlog WHERE uid = @p0", sUid));
			// Each kind of write is logged in tb_sys_manuallog under the request's module as
			// program_uid.
			Assert.Equal(new[] { "deletesql", "insertsql", "updatesql" }, Sql("SELECT DISTINCT action_name FROM tb_sys_manuallog WHERE program_uid = @p0 ORDER BY 1", sModule).Select(f => (string)f[0]));
		}

		[Fact]
		public void AFailedBatchIsRolledBackAndAnswersTheDatabasesError()
		{
			string sUid = Guid.NewGuid().ToString();
			// Both rows have the same uid, so the second insert fails.
			JObject jo = post("/FileUploadService/Create", "{token:'{0}', module:'dup', param:{add_master:[{data:{uid:'" + sUid + "', name:'first'}}, {data:{uid:'" + sUid + "', name:'second'}}]}}", NewSession(DateTime.Now));
			// The message is the database's error code, and the description names the primary key
			// constraint.
			Assert.Equal("23505", (string)jo["message"]);
			Assert.Contains("tb_sys_uploadlog_pkey", (string)jo["param"]["error_description"], StringComparison.Ordinal);
			// Neither row remains, so the first insert was rolled back with the failing one.
			Assert.Empty(Sql("SELECT 1 FROM tb_sys_uploadlog WHERE uid = @p0", sUid));
		}

		[Fact]
		public void UploadWritesTheFilesAndLogsThem()
		{
			// Needs no token. The file arrives as a base64 data URL.
			JObject jo = post("/FileUploadService/Upload", "{module:'upload', param:{files:[{name:'a.txt', bstring:'data:text/plain;base64,aGVsbG8='}]}}");
			JToken jtFile = jo["param"]["data"][0];
			string sPath = (string)jtFile["path"];
			// The path is relative to ServiceBase.RootPath and lies under temp.
			Assert.StartsWith("temp", sPath, StringComparison.Ordinal);
			Assert.Equal("hello", File.ReadAllText(Path.Combine(ServiceBase.RootPath, sPath)));
			Assert.Equal(new object[] { "upload", "a.txt", sPath }, Sql("SELECT module, name, path FROM tb_sys_uploadlog WHERE uid = @p0", (string)jtFile["uid"])[0]);
		}

		[Fact]
		public void RowLockIsAddedRefreshedAndRemoved()
		{
			string sToken = NewSession(DateTime.Now);
			string sLock = Guid.NewGuid().ToString();
			string sHead = "{token:'{0}', module:'locks', param:";

			Assert.Equal("ER_OK", (string)post("/FileUploadService/DBlock", sHead + "{add_master:[{data:{lock_uid:'" + sLock + "'}}]}}", sToken)["result"]);
			// The lock records the module, the full name of the service's table and the client's
			// IP.
			Assert.Equal(new object[] { "locks", "EnterprizeV4.tb_sys_uploadlog", "127.0.0.1" }, Sql("SELECT program_uid, table_uid, lock_ip FROM tb_sys_dblock WHERE lock_uid = @p0", sLock)[0]);

			Assert.Equal("ER_OK", (string)post("/FileUploadService/DBLockRefresh", sHead + "{upd_master:[{wheredata:{lock_uid:'" + sLock + "'}, data:{lock_hostname:'h2'}}]}}", sToken)["result"]);
			Assert.Equal("h2", Sql("SELECT lock_hostname FROM tb_sys_dblock WHERE lock_uid = @p0", sLock)[0][0]);
			// Refreshing a lock that does not exist gives dblock_datachanged.
			Assert.Equal("msg.dblock_datachanged", (string)post("/FileUploadService/DBLockRefresh", sHead + "{upd_master:[{wheredata:{lock_uid:'none'}, data:{}}]}}", sToken)["message"]);

			// One missing lock in a batch fails the whole unlock, so the existing lock stays, as
			// the next assert shows.
			Assert.Equal("msg.dblock_datachanged", (string)post("/FileUploadService/DBLockUnlock", sHead + "{del_master:[{wheredata:{lock_uid:'" + sLock + "'}}, {wheredata:{lock_uid:'none'}}]}}", sToken)["message"]);
			Assert.Single(Sql("SELECT 1 FROM tb_sys_dblock WHERE lock_uid = @p0", sLock));
			Assert.Equal("ER_OK", (string)post("/FileUploadService/DBLockUnlock", sHead + "{del_master:[{wheredata:{lock_uid:'" + sLock + "'}}]}}", sToken)["result"]);
			Assert.Empty(Sql("SELECT 1 FROM tb_sys_dblock WHERE lock_uid = @p0", sLock));
		}

		/// <summary>
		/// With an org uid both delegates are set; with null, neither is, so the template's own
		/// answers come back.
		/// </summary>
		private class ImportExportService : SingleDataTableTemplate<tb_sys_org>
		{
			public ImportExportService(string i_sOrg)
			{
				if (i_sOrg != null)
				{
					// Stores the session's update_user_uid as the org name, so the test can see
					// which user the guest session carries.
					dgImportCommandGenerator = (CRequestMessage c, JArray ja, tb_sys_session s, out List<Command> o_lc, List<string> k) =>
					{
						o_lc = new List<Command>() { Command.SetupInsertCmd(new tb_sys_org() { uid = i_sOrg, name = s.update_user_uid }) };
						return null;
					};
					// Writes the name from the first block's wheredata to a file and answers its
					// path relative to RootPath.
					dgGetExportPath = (CRequestMessage c, JArray ja, tb_sys_session s, out string o_sPath, List<string> k) =>
					{
						o_sPath = Path.Combine("temp", i_sOrg + ".txt");
						File.WriteAllText(Path.Combine(RootPath, o_sPath), (string)ja[0]["wheredata"]["name"]);
						return null;
					};
				}
			}
		}

		[Fact]
		public void ImportAndExportRunTheServicesDelegates()
		{
			string sOrg = Guid.NewGuid().ToString();
			var svc = new ImportExportService(sOrg);
			Assert.Equal(1, (int)svc.Import(guestRequest(svc, "{}")).param["affectcount"]);
			// The guest session carries the Admin uid.
			Assert.Equal(ADMIN, Sql("SELECT name FROM tb_sys_org WHERE uid = @p0", sOrg)[0][0]);

			CResponseMessage crm = svc.Export(guestRequest(svc, "{qry_master:[{wheredata:{name:'exported'}}]}"));
			// Export answers its log rows as a typed list in param "data", and the file keeps the
			// name it was written under.
			var tb = ((List<tb_sys_uploadlog>)crm.param["data"])[0];
			Assert.Equal(sOrg + ".txt", tb.name);
			Assert.Equal("exported", File.ReadAllText(Path.Combine(ServiceBase.RootPath, tb.path)));
			Assert.Single(Sql("SELECT 1 FROM tb_sys_uploadlog WHERE uid = @p0", tb.uid));

			var svcNone = new ImportExportService(null);
			// Without delegates, Import and Export answer with their own message codes.
			Assert.Equal("msg.not_implement", svcNone.Import(guestRequest(svcNone, "{}")).message);
			Assert.Equal("msg.no_export_delegate", svcNone.Export(guestRequest(svcNone, "{}")).message);
		}

		private class ParamDetailService : DetailDataTableTemplate<tb_sys_param, tb_sys_paramcatalog>
		{
			/// <summary>
			/// Names the detail column that holds the master row's uid.
			/// </summary>
			protected override string DetailColumnNameToMasterUID => "paramcatalog";
		}

		[Fact]
		public void DetailRowsStampTheirMasterRows()
		{
			string sCatalog = Guid.NewGuid().ToString();
			// The master starts stamped 'nobody', so a change to ADMIN shows that the detail write
			// stamped it.
			Sql("INSERT INTO tb_sys_paramcatalog (uid, name, update_user_uid) VALUES (@p0, 'detail test', 'nobody')", sCatalog);
			// Reads the stamp, then sets it back to 'nobody', so each later check sees only its
			// own step.
			Func<object> fStamp = () =>
			{
				object o = Sql("SELECT update_user_uid FROM tb_sys_paramcatalog WHERE uid = @p0", sCatalog)[0][0];
				Sql("UPDATE tb_sys_paramcatalog SET update_user_uid = 'nobody' WHERE uid = @p0", sCatalog);
				return o;
			};
			var svc = new ParamDetailService();

			// Creating a detail row stamps its master with the session's user.
			Assert.Equal("ER_OK", svc.Create(guestRequest(svc, "{add_master:[{data:{paramcatalog:'" + sCatalog + "', name:'d1'}}]}")).result.ToString());
			string sParam = (string)Sql("SELECT uid FROM tb_sys_param WHERE paramcatalog = @p0", sCatalog)[0][0];
			Assert.Equal(ADMIN, fStamp());

			// Updating a detail row stamps its master in the same way.
			Assert.Equal("ER_OK", svc.Update(guestRequest(svc, "{upd_master:[{wheredata:{uid:'" + sParam + "'}, data:{param_value:'v'}}]}")).result.ToString());
			Assert.Equal("v", Sql("SELECT param_value FROM tb_sys_param WHERE uid = @p0", sParam)[0][0]);
			Assert.Equal(ADMIN, fStamp());

			// Deleting a detail row stamps its master as well, after the row is gone.
			Assert.Equal("ER_OK", svc.Delete(guestRequest(svc, "{del_master:[{wheredata:{uid:'" + sParam + "'}}]}")).result.ToString());
			Assert.Empty(Sql("SELECT 1 FROM tb_sys_param WHERE uid = @p0", sParam));
			Assert.Equal(ADMIN, fStamp());
		}
	}
}

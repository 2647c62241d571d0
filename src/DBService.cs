/*
 * Serves as the abstract base for services that turn JSON requests into ArsenalDB commands and run
 * them against the database. Session tokens resolve through a "TOKENMAP" dictionary in the memory
 * cache, backed by tb_sys_session rows. The add, update, delete and query builders turn request
 * arrays such as add_master, upd_master, del_master and qry_master into Command lists.
 * commonEditor, simpleQuery and Export run those lists through delegates that subclasses supply.
 * Row locking keeps tb_sys_dblock rows and checks client-held update times inside one manual
 * transaction before edits run. NPOI .xls export and manual-log inserts are also built here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CounsellorBL.BLStructure;
using CounsellorBL.Common;
using CounsellorBL.Helper;
using log4net;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using OT.COM.ArsenalDB;
using OT.COM.LogisticsUtil;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;

namespace CounsellorBL
{
	public abstract class DBService : ServiceBase
	{
		/// <summary>
		/// checkDBLockAndRun and lockOneTableOneRow do not read this value; MakeSelectJoinByBlocks
		/// casts it to Command.EC_Type when the first block has SelectInsertTable set.
		/// </summary>
		public const int CONNECTIONBOUNDARY_NOTIFY_PERIOD = 10;

		/// <summary>
		/// getUpdListCommand calls these for each existing row that matches an update's key
		/// conditions, and appends the commands they return after that update command.
		/// </summary>
		protected List<DG_EditPostCommand> ldgUpdate_PostCommand { get; } = new List<DG_EditPostCommand>();

		/// <summary>
		/// getAddListCommand runs these on each new instance after valueAssignment has filled it;
		/// the first non-null message ends the whole add.
		/// </summary>
		protected List<DG_ModifyCreateInstance> ldgModifyCreateInstance { get; } = new List<DG_ModifyCreateInstance>();

		/// <summary>
		/// commonEditor and Export pass this to their delegates as i_saQryContainKeys; by default
		/// it holds only "uid".
		/// </summary>
		public List<string> EditMustConditionKeys { get; private set; } = new List<string>() { "uid" };

		/// <summary>
		/// Runs on every construction but changes static Command state. The reflection scan only
		/// happens while TypeConnectingMap is still empty, so later instances reuse the mapping
		/// that the first one built.
		/// </summary>
		protected DBService()
		{
			// 配置TypeConnectingMap.
			if (Command.SingleConnection != null)
			{
				// Runs only when Command already reports a single connection, and then installs
				// the one held by CustomizeDBMgr.
				Command.SetupSingleConnection(CustomizeDBMgr.SingleConnection);
			}

			// 無Map檔時, 用opms1的db connection建立typeconnect map, 之後可能會拿掉.
			if (!Command.TypeConnectingMap.Any())
			{
	            // Keys are TABLE_CATALOG names; a type is mapped only when its catalog appears
	            // here.
	            var dicConnections = CustomizeDBMgr.VirtualConnections;
				// Only the first assembly that was loaded is scanned (dAll.Values.First()), even
				// if the dictionary holds more.
				ConcurrentDictionary<string, Assembly> dAll = AssemblyHelper.Load(Assembly.GetExecutingAssembly(), "SoldierData.dll");
				if (dAll.Keys.Any())
				{
					Type[] arrType = dAll.Values.First().GetTypes();
					foreach (Type t in arrType)
					{
						// Types without TableMiscAttribute get a null attribute and are skipped.
						var attrib = EntityUtil.GetClassAttribute<TableMiscAttribute>(t);
						if (attrib != null && dicConnections.ContainsKey(attrib.Data.TABLE_CATALOG))
						{
							var sKey = t.ToString();
							// The lock together with ContainsKey keeps constructors running at the
							// same time from racing on the same type key; existing entries are
							// never overwritten.
							lock (Command.TypeConnectingMap)
							{
								if (!Command.TypeConnectingMap.ContainsKey(sKey))
								{
									// The key is the full type name, e.g.
									// "SoldierData.EnterprizeV4.tb_sys_user", and the value is
									// that catalog's virtual connection.
									Command.TypeConnectingMap.TryAdd(t.ToString(), dicConnections[attrib.Data.TABLE_CATALOG]);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Subclasses name their table here; setupDBLockCommand writes it as table_uid on each lock
		/// row.
		/// </summary>
		public abstract string MainTable { get; }
		/// <summary>
		/// Cached by GetMainTableName for the life of the instance.
		/// </summary>
		private string _MainTableName = null;

		private static Type _GetEntityType(string i_sEntityName)
		{
			// 因為table_catalog(EnterprizeV4)可能會被sp改掉, 所以要把他拿掉.
			return i_sEntityName.GetTypeByFullNameEndWithTerm();
		}

		/// <summary>
		/// The first call with a non-null type fixes the cached name; later calls return it even
		/// for a different type. The namespace prefix is cut at the first '.', so
		/// "SoldierData.EnterprizeV4.tb_sys_dblock" gives "EnterprizeV4.tb_sys_dblock". A name with
		/// no '.' gives IndexOf -1, start 0, and the whole name is kept.
		/// </summary>
		public string GetMainTableName(Type i_tType)
		{
			if (_MainTableName == null && i_tType != null)
			{
				var sName = i_tType.FullName ?? "";
				_MainTableName = sName.Substring(sName.IndexOf('.', StringComparison.OrdinalIgnoreCase) + 1);
			}

			return _MainTableName;
		}

		/// <summary>
		/// Attached as DBMeta to every TableInfo that GetMasterDBTableInfo returns.
		/// </summary>
		protected Dictionary<string, object> dicDBMeta { get; private set; }

		/// <summary>
		/// getDelListCommand uses this TableInfo and may then set BackTable on it before building
		/// the delete.
		/// </summary>
		public TableInfo GetMasterDBTableInfo(Type i_t)
		{
			return new TableInfo() { TargetTable = i_t, DBMeta = this.dicDBMeta };
		}

		/// <summary>
		/// Returns null on success and creates an instance found by matching the end of the name.
		/// Every caller here replaces any message with msg.param_not_expected.
		/// </summary>
		protected static string getEntity(string i_sEntityName, out object o_ebEntity)
		{
			return i_sEntityName.GetInstByFullNameEndWithTerm(out o_ebEntity);
		}

		/// <summary>
		/// Makes the request act as the shared guest session. It stores that session in
		/// customparam["sessionuser"] and returns it, or returns null when the input is null.
		/// </summary>
		public tb_sys_session SetupGuestSession(CRequestMessage i_crmInput)
		{
			tb_sys_session re = null;

			if (i_crmInput != null)
			{
				// Only the first request seen by this instance becomes OriRequest;
				// GetDefaultSystemColumnInfo later reads its token.
				if (OriRequest == null)
				{
					OriRequest = i_crmInput;
				}

				// 假設name地訪客user是最大權限, 會假造一個tb_sys_session, 讓後端取得session時有用.
				if (i_crmInput.customparam == null)
					i_crmInput.customparam = new Dictionary<string, object>();
				// The token goes onto OriRequest, which may be an earlier request than i_crmInput.
				// GetDefaultSystemColumnInfo then looks up "guest" in the token map.
				OriRequest.token = "guest";
				// With no memory cache, the read of sessionuser below only works if customparam
				// already has that key.
				IMemoryCache memcache = GetMemoryCache();
				if (memcache != null)
				{
					lock (memcache)
					{
						// 有token表就找, 沒有就存放.
						if (!memcache.TryGetValue("TOKENMAP", out ConcurrentDictionary<string, tb_sys_session> dic))
						{
							dic = new ConcurrentDictionary<string, tb_sys_session>();
							memcache.Set("TOKENMAP", dic);
						}

						// Every caller shares a single guest entry under the key "guest", not one
						// entry per request.
						string key = "guest";
						if (!(dic.ContainsKey(key)))
						{
							// The session is built from the "Admin" user row; its uid becomes
							// "guest" so it matches the token-map key and the token written above.
							tb_sys_session ssGuest = _getGuestSession("Admin");
							ssGuest.uid = "guest";
							dic.TryAdd(key, ssGuest);
						}
						else
						{
							// Refreshing update_date keeps the entry inside the one-minute
							// freshness window that getSessionByToken checks.
							dic[key].update_date = DateTime.Now;
						}

						// The cached object itself is stored, not a copy, so later changes to it
						// show up in the map.
						i_crmInput.customparam["sessionuser"] = dic[key];
					}
				}

				re = i_crmInput.customparam["sessionuser"] as tb_sys_session;
			}

			return re;
		}

		/// <summary>
		/// Returns null with the session on success, or a message key. The lookup has two tiers: a
		/// cache entry younger than one minute is used directly, and anything else is read from
		/// tb_sys_session and checked against TOKEN_EXP_MINUTE. The whole lookup, including the
		/// database read, runs under the memory-cache lock. With no cache, both the message and the
		/// session are null.
		/// </summary>
		protected string getSessionByToken(string i_sToken, out tb_sys_session o_sSession)
		{
			string sMsg = null;
			tb_sys_session sResult = null;
			// Every method that touches TOKENMAP locks on this same cache object.
			IMemoryCache memcache = GetMemoryCache();
			if (memcache != null)
			{
				lock (memcache)
				{
					string sCheck = null;
					// 有token表就找, 沒有就存放.
					if (!memcache.TryGetValue("TOKENMAP", out ConcurrentDictionary<string, tb_sys_session> dic))
					{
						dic = new ConcurrentDictionary<string, tb_sys_session>();
						memcache.Set("TOKENMAP", dic);
					}
					// 有找到, 而且資料還沒有過期判定方式 (update time很久沒更動).
					else if (dic.ContainsKey(i_sToken))
					{
						tb_sys_session sTmp = dic[i_sToken];

						// Cached freshness is measured from update_date, so a cached entry must
						// have update_date set. Example: updated 10:00:30 passes until 10:01:30.
						if (sTmp.update_date.Value.AddMinutes(1) > DateTime.Now)
						{
							// Callers get the Clone() result, not the cached instance.
							sResult = sTmp.Clone() as tb_sys_session;
							sCheck = "pass";
						}
						else
						{
							// Stale entries are dropped, so the database path below decides
							// whether the session is still valid.
							dic.TryRemove(i_sToken, out _);
						}
					}

					// 只要結果是沒過期但需要更新的, 都讓他去刷新token過期時間為現在.
					if (sCheck != "pass")
					{
						// 查eservice api的記錄db是否還有此筆token記錄
						var iSessionRetainMins = Convert.ToInt32(CustomizeDBMgr.SettingData["TOKEN_EXP_MINUTE"], CultureInfo.CurrentCulture);

						// SetFullDirty(null) marks every column for selection, so the whole
						// session row comes back.
						var entityQueryCondition = new tb_sys_session();
						entityQueryCondition.SetFullDirty(null);

						// The session row's uid is the token itself.
						var entityWhereCondition = new tb_sys_session() { uid = i_sToken };
						Command cmd = Command.SetupSelectCmd(entityQueryCondition, entityWhereCondition);
						ArsenalInterface ai = ArsenalDBMgr.GetInst(cmd);
						sResult = ai.RunQuerySingleORM<tb_sys_session>(cmd);
						// A token with no row gives msg.session_not_exist and a null session.
						if (sResult == null)
						{
							sMsg = "msg.session_not_exist";
						}
						// 這裡用一分鐘來判定, 讓存到db時有時差的問題不會存在.
						else if (Convert.ToDouble(iSessionRetainMins) < DateTime.Now.Subtract((DateTime)sResult.update_date).TotalMinutes)
						{
							// Example: with TOKEN_EXP_MINUTE = 30, a row updated 31 minutes ago
							// gives 30 < 31 and expires. A row updated 29 minutes ago is cached.
							sMsg = "msg.session_expire";
						}
						else
						{
							// The entry is cached under its uid, which equals the token. If its
							// update_date is already over a minute old, the next call reads the
							// database again unless checkTokenValid renews it.
							dic.TryAdd(sResult.uid, sResult);
						}
					}
				}
			}

			o_sSession = sResult;
			return sMsg;
		}

		/// <summary>
		/// On success it returns ER_OK with "sessionuser"; otherwise an error response carrying the
		/// message key. Renewing writes the current time to the row and to the cache, which also
		/// restarts the one-minute cache window.
		/// </summary>
		protected CResponseMessage checkTokenValid(string i_sToken, bool i_bRenewExpireTime = false)
		{
			DateTime dtUpTime = DateTime.Now;
			CResponseMessage crm = null;
			// Must succeed before the renew step; the session it returns is the one updated and
			// cached.
			var errStr = getSessionByToken(i_sToken, out var sessionResult);
			if (errStr == null)
			{
				// The update writes only update_date, matched by uid equal to the token.
				if (i_bRenewExpireTime)
				{
					var entityUpdateContent = new tb_sys_session()
					{
						update_date = dtUpTime,
					};
					// The in-memory session gets the same time as the database write, so the
					// cached entry and the row agree.
					sessionResult.update_date = dtUpTime;
					var entityWhereCondition = new WhereNode("uid", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_session), i_sToken);
					Command cmdU = Command.SetupUpdateCmd(entityUpdateContent, entityWhereCondition);
					// GetDefaultSystemColumnInfo resolves OriRequest's session again and throws
					// ArgumentException if that lookup fails.
					ArsenalInterface ai = ArsenalDBMgr.GetInst(cmdU, GetDefaultSystemColumnInfo());
					ai.RunEditSingleCmd(cmdU);

					// 刷新資料快取.
					IMemoryCache memcache = GetMemoryCache();
					if (memcache != null)
					{
						lock (memcache)
						{
							// 沒找到token對應的user資料就新增.
							if (!memcache.TryGetValue("TOKENMAP", out ConcurrentDictionary<string, tb_sys_session> dic))
							{
								dic = new ConcurrentDictionary<string, tb_sys_session>();
								memcache.Set("TOKENMAP", dic);
							}

							// Replaces any entry for this uid, or adds one, so the renewed session
							// is what later lookups see.
							if (dic.ContainsKey(sessionResult.uid))
							{
								dic[sessionResult.uid] = sessionResult;
							}
							else
							{
								dic.TryAdd(sessionResult.uid, sessionResult);
							}
						}
					}
				}


				crm = new CResponseMessage(null) { result = EResponseResult.ER_OK };
				crm.param.Add("sessionuser", sessionResult);
			}
			else
			{
				crm = new CErrorResponseMessage(errStr, null);
			}

			return crm;
		}

		/// <summary>
		/// Copies every param entry into o_oDicData, even when the token is missing; a null request
		/// gives an empty dictionary. Missing token and null request become error responses;
		/// otherwise the result is from checkTokenValid with renewal.
		/// </summary>
		public CResponseMessage CheckTokenWithCRequestMessage(CRequestMessage i_crm, out Dictionary<string, object> o_oDicData)
		{
			CResponseMessage crm = null;
			string sMsg = null;
			var dicData = new Dictionary<string, object>();

			if (i_crm == null)
			{
				sMsg = "msg.param_not_expected";
			}
			else
			{
				// 先把原本的複製遇來, 之後有用到再用它 (避免改到原本的值)
				foreach (var k in i_crm.param.Keys)
				{
					// A shallow copy: JToken values are shared with the request, only the
					// dictionary is new.
					dicData.Add(k, i_crm.param[k]);
				}

				if (i_crm.token == null)
				{
					sMsg = "msg.token_miss";
				}
				else
				{
					// Passing true also pushes the session's update_date forward on every call.
					crm = checkTokenValid(i_crm.token, true);
				}
			}

			if (sMsg != null)
			{
				crm = new CErrorResponseMessage(sMsg, i_crm);
			}

			o_oDicData = dicData;

			return crm;
		}

		/// <summary>
		/// Returns null and the built Command, or a message key with a null command. The first
		/// block's table picks TargetTable, so that block must name the main table of the join.
		/// </summary>
		public static string MakeSelectJoinByBlocks(QueryJsonElementCollection i_qjelBlocks, out Command o_cSelect)
		{
			Command cmdSelect = null;

			string sMsg;
			// QueryJsonElementCollection is used directly as the list, so the caller's blocks are
			// the objects that convertWherenode changes.
			List<QueryJsonElement> arrBlk = i_qjelBlocks;
			if (arrBlk == null || arrBlk.Count == 0)
			{
				sMsg = "msg.blocks_miss";
			}
			else
			{
				// Sets databaseinfo and merges dicwherecols into wherecols on every block before
				// they are added to the query.
				convertWherenode(ref arrBlk);
				var qj1 = new QueryJson();
				sMsg = qj1.AddBlock(arrBlk.ToArray());
				if (sMsg == null)
				{
					sMsg = qj1.MakeCommand(new TableInfo() { TargetTable = _GetEntityType(arrBlk[0].table) }, ref cmdSelect);
					// 如果table中有包含需要cross database的設定, 則利用10這個數字去跟arsenaldb.cs的await dbconnection.OpenAsync;
					if (sMsg == null && arrBlk[0].SelectInsertTable != null)
					{
						// Changed only when building succeeded and the first block has
						// SelectInsertTable set.
						cmdSelect.ChangeCmdType((Command.EC_Type)CONNECTIONBOUNDARY_NOTIFY_PERIOD);
					}
				}
			}

			o_cSelect = cmdSelect;
			return sMsg;
		}

		/// <summary>
		/// Changes each block in place. Calling it twice on the same blocks ANDs the dictionary
		/// conditions in again.
		/// </summary>
		protected static void convertWherenode(ref List<QueryJsonElement> io_data)
		{
			if (io_data != null)
			{
				for (int i = 0; i < io_data.Count; i++)
				{
					QueryJsonElement c = io_data[i];
					var tbType = _GetEntityType(c.table);

					// Example: "SoldierData.EnterprizeV4.tb_sys_user" splits to "EnterprizeV4".
					c.databaseinfo = tbType.FullName.Split('.')[1]; // 取出資料庫名字.
					var aWhr = Command.whereDictionary2WhereNode(tbType, c.dicwherecols);
					// With no existing wherecols the dictionary node is used alone, and it may be
					// null.
					if (c.wherecols == null)
					{
						c.wherecols = aWhr;
					}
					else if (aWhr != null)
					{
						// 將三種where合併計算.
						c.wherecols = new WhereNode(WhereNode.ENodeOperation.EO_And, c.wherecols, aWhr);
					}
				}
			}
		}

		/// <summary>
		/// Writes a DataTable to an .xls file and returns the path relative to RootPath. An "items"
		/// object in the request maps column names to captions: only listed columns are kept and
		/// renamed, and the others are removed from the caller's DataTable. Returns false with a
		/// null path for null data, or when the resolved file lies outside the export folder.
		/// </summary>
		public static bool CreateExcel(DataTable i_dtData, CRequestMessage i_crm, out string o_sFilePath, bool i_blAutoSizeColumn = true)
		{
			var result = false;

			var intRow = 0;

			string filename = null; // relative path

			if (i_dtData != null)
			{
				// Counts the exported columns; the caption branch lowers it once for each column
				// it drops.
				int maxColumn = i_dtData.Columns.Count;
				HSSFWorkbook hssfworkbook = new HSSFWorkbook();
				ISheet sheet = hssfworkbook.CreateSheet("sheet1");
				ICellStyle cs1 = hssfworkbook.CreateCellStyle();

				cs1.BorderBottom = BorderStyle.Thin;
				cs1.BorderLeft = BorderStyle.Thin;
				cs1.BorderRight = BorderStyle.Thin;
				cs1.BorderTop = BorderStyle.Thin;

				IRow row1 = sheet.CreateRow(0);
				//表頭抬頭字段
				Dictionary<string, string> dicCaption = null;
				// "items" must be a JObject of string-to-string pairs, column name to caption.
				if (i_crm != null && i_crm.param.ContainsKey("items"))
					dicCaption = (i_crm.param["items"] as JObject).ToObject<Dictionary<string, string>>();

				if (dicCaption != null)
				{
					List<DataColumn> lsNeedRemoveDtCol = new List<DataColumn>();

					foreach (DataColumn c in i_dtData.Columns)
					{
						if (dicCaption.Keys.Contains(c.ColumnName))
						{
							// Subtracting the columns skipped so far packs kept columns to the
							// left. Example: with A, B, C and only A and C listed, A goes to cell
							// 0 and C to cell 2 - 1 = 1.
							ICell cell1 = row1.CreateCell(i_dtData.Columns.IndexOf(c) - lsNeedRemoveDtCol.Count);
							// The DataTable column itself is renamed, so the caller sees the
							// caption names afterwards.
							c.ColumnName = dicCaption[c.ColumnName];
							cell1.CellStyle = cs1;
							cell1.SetCellValue(c.ColumnName);
						}
						else
						{
							// Removal waits until after the loop, because removing from Columns
							// while enumerating it would throw.
							lsNeedRemoveDtCol.Add(c);
							maxColumn--;
						}
					}

					foreach (DataColumn c in lsNeedRemoveDtCol)
					{

						i_dtData.Columns.Remove(c);
					}

					// Row 0 is the header, so data rows start at 1.
					intRow++; //表頭才會算是一row
				}
				else
				{
					// intRow is still 0 here, so the header again lands in row 0.
					row1 = sheet.CreateRow(intRow);
					intRow++; //表頭才會算是一row
					foreach (DataColumn c in i_dtData.Columns)
					{
						ICell cell1 = row1.CreateCell(i_dtData.Columns.IndexOf(c));
						cell1.CellStyle = cs1;
						cell1.SetCellValue(c.ColumnName);
					}
				}



				// 開始把資料寫到excel file
				foreach (DataRow r in i_dtData.Rows)
				{
					row1 = sheet.CreateRow(intRow);

					intRow++;

					foreach (DataColumn c in i_dtData.Columns)
					{
						ICell cell1 = row1.CreateCell(i_dtData.Columns.IndexOf(c));
						cell1.CellStyle = cs1;

						// Every cell is written as text; DBNull values give an empty string.
						cell1.SetCellValue(r[c].ToString());
					}
				}

				// 可能會發生要顯示多個欄位, 但都沒有siglr傳來的data...
				if (i_blAutoSizeColumn)
				{
					// The bound is inclusive, so one column past the last data column is also
					// autosized. Example: 3 columns give indices 0 to 3.
					for (int i = 0; i <= maxColumn; i++)
					{
						sheet.AutoSizeColumn(i, true);
					}
				}

				string sFilePath = SystemSettingHelper.FileFolder(SystemSettingHelper.EPath.EP_FILETMP);
				// A missing "filename" becomes null, and concatenation then leaves just the
				// timestamp and ".xls".
				string sFileName = _fetchString(i_crm, "filename");

				// 將EXCEL檔名加上日期時間：

				sFileName = sFileName + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.CurrentCulture) + ".xls";


				// The export folder comes from the EP_FILETMP setting under RootPath.
				string p = Path.Combine(RootPath, sFilePath);
				string sExpPath = Path.Combine(p, sFileName);

				// Keeps a request-supplied filename with relative segments from writing outside
				// the export folder.
				if (_isPathInFolder(p, sExpPath))
				{
					//輸出Excel檔
					if (!Directory.Exists(p))
					{
						Directory.CreateDirectory(p);
					}

					// FileMode.Create overwrites a file of the same name created in the same
					// second.
					using (FileStream fs = new FileStream(sExpPath, FileMode.Create, FileAccess.Write))
					{
						hssfworkbook.Write(fs);
						result = true;
					}

					// The relative path (setting folder plus name) is returned, not the full path
					// under RootPath.
					filename = Path.Combine(sFilePath, sFileName);
				}
			}

			o_sFilePath = filename;

			return result;
		}

		/// <summary>
		/// 創建EXCEL檔
		/// </summary>
		/// <param name="i_dicData"></param>
		/// <param name="i_crm"></param>
		/// <param name="o_sFilePath">Excel File Path</param>
		/// <returns>是否成功建立</returns>
		public static bool CreateExcelFiles(List<Dictionary<string, object>> i_dicData, CRequestMessage i_crm, out string o_sFilePath)
		{
			// Both parts stay null until the file name is built; they are combined into the output
			// path at the end.
			string sFolderPath = null;
			string sFileName = null;
			var result = false;
			var intCol = 0;

			if (i_dicData != null)
			{
				Dictionary<string, object> dicCaption = null;
				HSSFWorkbook hssfworkbook = new HSSFWorkbook();
				ISheet sheet = hssfworkbook.CreateSheet("sheet1");
				ICellStyle cs1 = hssfworkbook.CreateCellStyle();

				cs1.BorderBottom = BorderStyle.Thin;
				cs1.BorderLeft = BorderStyle.Thin;
				cs1.BorderRight = BorderStyle.Thin;
				cs1.BorderTop = BorderStyle.Thin;

				// Row 0 holds the headers; each data row is placed right after the previous one.
				IRow row1 = sheet.CreateRow(0);
				if (i_crm != null)
				{
					//表頭抬頭字段
					if (i_crm.param.ContainsKey("items"))
					{
						// "items" at the top level wins over "data.items".
						dicCaption = (i_crm.param["items"] as JObject).ToObject<Dictionary<string, object>>();
					}
					else if (i_crm.param.ContainsKey("data"))
					{
						// Hits only when "data" exists; it must be an object holding an "items"
						// object, or the method returns at once.
						if (i_crm.param["data"] is JObject data && data["items"] is JObject dItem)
						{
							dicCaption = dItem.ToObject<Dictionary<string, object>>();
						}
						else
						{
							// Concatenating two nulls gives "", so the output path is empty and
							// the result is false.
							o_sFilePath = sFolderPath + sFileName;
							return result;
						}
					}

					if (dicCaption != null)
					{
						var intHeadCol = 0;
						foreach (var c in dicCaption.Keys)
						{
							// Captions with empty text get no header cell, and the remaining
							// headers shift left.
							string value = dicCaption[c].ToString() ?? "";
							if (!string.IsNullOrEmpty(value))
							{
								ICell cell1 = row1.CreateCell(intHeadCol);

								cell1.CellStyle = cs1;
								cell1.SetCellValue(value);
								intHeadCol++;
							}
						}
					}

					// 開始把資料寫到excel file
					var scJsonKey = _fetchString(i_crm, "sjsonkey");
					var cartonKey = _fetchString(i_crm, "scartonkey");
					// Missing keys become "", which matches no real column name.
					scJsonKey = scJsonKey == null ? "" : scJsonKey;
					cartonKey = cartonKey == null ? "" : cartonKey;

					var intRowCol = 0;
					foreach (var item in i_dicData)
					{
						if (item != null)
						{
							// Null items create no row. Non-null items each take the next row
							// number after the header.
							row1 = sheet.CreateRow(row1.RowNum + 1);

							//欄位的最大數
							intCol = intRowCol > intCol ? intRowCol : intCol;
							intRowCol = 0;
							// Cells follow caption key order, and caption keys absent from the
							// item produce no cell, so cells are packed left.
							foreach (var c in dicCaption.Keys)
							{
								if (item.Keys.Contains(c))
								{
									var value = item[c].ToString() ?? "";

									if (c != scJsonKey)
									{
										ICell cell1 = row1.CreateCell(intRowCol);
										cell1.CellStyle = cs1;

										if (c == cartonKey)
										{
											// A value of exactly "0" in the carton column shows as
											// an empty cell.
											cell1.SetCellValue(value == "0" ? "" : value);
										}
										else
										{
											cell1.SetCellValue(value);
										}

										intRowCol++;
									}
									else
									{
										// The value must be JSON object text. Only properties
										// whose names contain "_scan_sval" (any case) become
										// cells, in property order. Example:
										// {"a_scan_sval":"X","b":"Y"} gives one cell "X".
										var jsonDicData = (JObject)JsonConvert.DeserializeObject(value);
										var dicData = jsonDicData.ToObject<Dictionary<string, object>>();

										foreach (var index in dicData.Keys)
										{
											if (index.ToLower(CultureInfo.CurrentCulture).IndexOf("_scan_sval", StringComparison.OrdinalIgnoreCase) > -1)
											{
												var jsonvalue = dicData[index].ToString() ?? "";

												ICell cell1 = row1.CreateCell(intRowCol);
												cell1.CellStyle = cs1;
												cell1.SetCellValue(jsonvalue);

												intRowCol++;
											}
										}
									}
								}
							}
						}
					}

					//自動調整欄位長度
					for (int i = 0; i <= intCol; i++)
					{
						// Autosizing runs from column 0 to intCol inclusive.
						sheet.AutoSizeColumn(i, true);
					}

					// Unlike CreateExcel, the folder here is fixed and not read from settings.
					sFolderPath = Path.Combine("Uploads", "ExpExcel");
					sFileName = _fetchString(i_crm, "filename");
					// The timestamp has one-second resolution, and files with the same name are
					// overwritten.
					sFileName = sFileName + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.CurrentCulture) + ".xls";

					string path = Path.Combine(RootPath, sFolderPath);
					var allFileName = Path.Combine(path, sFileName);

					// The same containment guard as CreateExcel, applied to the request-supplied
					// filename.
					if (_isPathInFolder(path, allFileName))
					{
						//輸出Excel檔
						if (!Directory.Exists(path))
						{
							Directory.CreateDirectory(path);
						}

						using (FileStream fs = new FileStream(allFileName, FileMode.Create, FileAccess.Write))
						{
							hssfworkbook.Write(fs);
							result = true;
						}
					}
				}
			}

			// The relative path is returned whether or not the write happened; the bool tells
			// which.
			o_sFilePath = Path.Combine(sFolderPath ?? "", sFileName ?? "");

			return result;
		}

		/// <summary>
		/// Both paths are normalised with GetFullPath, which resolves "..", before the prefix is
		/// compared.
		/// </summary>
		private static bool _isPathInFolder(string i_sFolder, string i_sPath)
		{
			// The trailing separator keeps sibling folders out. Example: "/r/tmp2/x.xls" does not
			// start with "/r/tmp/".
			var sFolder = Path.GetFullPath(i_sFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// Ordinal comparison is case-sensitive, even on file systems that are not.
			return Path.GetFullPath(i_sPath).StartsWith(sFolder, StringComparison.Ordinal);
		}

		/// <summary>
		/// Folds all rows into the first one. For each later row, every key containing "_scan_sval"
		/// has its value appended to the first row's value after ";". Example: three rows with
		/// k_scan_sval "A", "B", "C" give "A;B;C". Other keys in later rows are ignored. A null or
		/// empty array, or an empty first row, gives null or the empty first row unchanged.
		/// </summary>
		public static Dictionary<string, object> getToExcelData(JArray i_jaData)
		{
			var dicReData = i_jaData?.FirstOrDefault()?.ToObject<Dictionary<string, object>>();

			if (dicReData != null && dicReData.Any())
			{
				// Skip(1) leaves the first row out, since it is the base being merged into.
				foreach (Dictionary<string, object> d in i_jaData.ToObject<List<Dictionary<string, object>>>().Skip(1))
				{
					foreach (var key in d.Keys)
					{
						if (key.ToLower(CultureInfo.CurrentCulture).IndexOf("_scan_sval", StringComparison.OrdinalIgnoreCase) > -1)
						{
							if (dicReData[key] != null)
							{
								// A null value in a later row adds an empty part, e.g. "A;".
								dicReData[key] = (dicReData[key]?.ToString() + ";" + d[key]?.ToString());
							}
							else
							{
								dicReData.Add(key, d[key]);
							}
						}
					}
				}
			}

			return dicReData;
		}

		/// <summary>
		/// Null or successful commands give a default ErrorPack; otherwise it carries the command's
		/// code and message.
		/// </summary>
		public static ErrorPack GetLastErrorPack(Command i_c)
		{
			if (i_c != null)
			{
				if (!i_c.IsSuccess)
				{
					return new ErrorPack(i_c.LastErrorCode, i_c.LastErrorMsg);
				}
			}
			return new ErrorPack();
		}

		public static ErrorPack GetLastErrorPack(List<Command> i_lcCmds)
		{
			// Only the first failing command in list order is reported.
			var c = i_lcCmds.FirstOrDefault(cmd => { return !cmd.IsSuccess; });
			if (c != null)
			{
				return new ErrorPack(c.LastErrorCode, c.LastErrorMsg);

			}
			return new ErrorPack();
		}

		/// <summary>
		/// Returns null when there is no pack or the pack reports success, so callers can test for
		/// null.
		/// </summary>
		public static CErrorResponseMessage GetErrorResponseMessage(ErrorPack i_ep)
		{
			CErrorResponseMessage cErrResult = null;
			if (i_ep != null)
			{
				if (!i_ep.IsSucces)
				{
					cErrResult = new CErrorResponseMessage(i_ep.ErrorCode, null);
					cErrResult.param["error_description"] = i_ep.ErrorMsg;
				}
			}
			return cErrResult;
		}

		/// <summary>
		/// Returns null for a null or successful command.
		/// </summary>
		public static string GetLastErrorCode(Command i_cCmd)
		{
			if (i_cCmd != null)
			{
				if (!i_cCmd.IsSuccess)
				{
					return i_cCmd.LastErrorCode;
				}
			}
			return null;
		}

		public static string GetLastErrorCode(List<Command> i_lcCmds)
		{
			// The first failing command in list order wins; a null list gives null.
			return i_lcCmds?.Find(c => { return !c.IsSuccess; })?.LastErrorCode;
		}

		public static string GetLastErrorMessage(Command i_cCmd)
		{
			if (i_cCmd != null)
			{
				if (!i_cCmd.IsSuccess)
				{
					return i_cCmd.LastErrorMsg;
				}
			}
			return null;
		}

		public static string GetLastErrorMessage(List<Command> i_lcCmds)
		{
			return i_lcCmds?.Find(c => { return !c.IsSuccess; })?.LastErrorMsg;
		}

		/// <summary>
		/// Parses "ordercol" as a JSON array of string-valued objects; text that is not a JSON
		/// array makes JArray.Parse throw.
		/// </summary>
		public static List<Dictionary<string, string>> GetRequestOrder(CRequestMessage i_crmInput)
		{
			// 計算, Excel要塞到那一列.
			List<Dictionary<string, string>> dpcOrdRoot = null;
			var soCol = _fetchString(i_crmInput, "ordercol");
			if (soCol != null)
			{
				JToken orderProperty = JArray.Parse(soCol.ToString());
				if (orderProperty != null)
				{
					dpcOrdRoot = orderProperty.ToObject<List<Dictionary<string, string>>>();
				}
			}

			return dpcOrdRoot;
		}

		public static Dictionary<string, string> GetQueryMasterFirstQJEDicwherecols(CRequestMessage i_crmInput)
		{
			return GetQueryMasterFirstWhereData<Dictionary<string, string>>(i_crmInput);
		}

		/// <summary>
		/// Only the first qry_master element's "wheredata" is read, converted to T; later elements
		/// are ignored.
		/// </summary>
		public static T GetQueryMasterFirstWhereData<T>(CRequestMessage i_crmInput) where T : class
		{
			T qjeRe = null;
			if (i_crmInput != null && i_crmInput.param != null && i_crmInput.param.ContainsKey("qry_master"))
			{
				// A qry_master value that is not a JArray becomes null, and the method returns
				// null.
				var o = (i_crmInput.param["qry_master"] as JArray);
				if (o?.Any() == true)
				{
					qjeRe = o[0]["wheredata"].ToObject<T>();
				}
			}

			return qjeRe;
		}

		public static Dictionary<string, object> GetQueryMasterFirstWhereData(CRequestMessage i_crmInput)
		{
			return GetQueryMasterFirstWhereData<Dictionary<string, object>>(i_crmInput);
		}

		/// <summary>
		/// Same rule as GetQueryMasterFirstWhereData, applied to "qry_detail".
		/// </summary>
		public static Dictionary<string, string> GetQueryDetail(CRequestMessage i_crmInput)
		{
			Dictionary<string, string> qjeDD = null;
			if (i_crmInput != null && i_crmInput.param != null && i_crmInput.param.ContainsKey("qry_detail"))
			{
				var o = (i_crmInput.param["qry_detail"] as JArray);
				if (o?.Any() == true)
				{
					qjeDD = o[0]["wheredata"].ToObject<Dictionary<string, string>>();
				}
			}

			return qjeDD;
		}

		/// <summary>
		/// Builds one tb_sys_dblock insert per add_master element and returns the session message
		/// if the token does not resolve; subclasses may override it.
		/// </summary>
		protected virtual string setupDBLockCommand(CRequestMessage i_crmInput, out List<Command> o_lcCmds)
		{
			var lcs = new List<Command>();
			string errStr;
			if (i_crmInput == null)
			{
				errStr = "msg.param_not_expected";
			}
			else
			{
				// The session supplies the org and user written on each lock row.
				errStr = getSessionByToken(i_crmInput.token, out var session);
				if (errStr == null)
				{
					// "add_master" must exist and be a JArray; each element needs data.lock_uid.
					var addData = i_crmInput.param["add_master"] as JArray;
					foreach (JToken jt in addData)
					{
						var ef = new tb_sys_dblock()
						{
							program_uid = GetRequestProgramID(i_crmInput),
							table_uid = this.MainTable,
							lock_cust_desc = this.GetType().Name + " lock",
							lock_ip = i_crmInput.clientip,
							lock_hostname = i_crmInput.cleinthostsname,
							lock_uid = jt["data"]["lock_uid"].ToString(),
							lock_update_date = DateTime.Now,
							lock_update_org_uid = session.update_org_uid,
							lock_update_user_uid = session.update_user_uid,
						};

						lcs.Add(Command.SetupInsertCmd(ef));
					}
				}
			}
			o_lcCmds = lcs;
			return errStr;
		}

		/// <summary>
		/// Inserts the lock rows from setupDBLockCommand in one manual transaction and rolls back
		/// unless every command reports success. When setup fails, no database work is done and the
		/// method returns null, not an error response.
		/// </summary>
		public CResponseMessage DBlock(CRequestMessage i_crmInput)
		{
			// The transaction is opened on tb_sys_system_setting's connection, not
			// tb_sys_dblock's.
			var mtTrans = GetManualTrans<tb_sys_system_setting>();
			ArsenalInterface ai = null;
			var msg = setupDBLockCommand(i_crmInput, out var lcs);
			if (msg == null)
			{
				// The connection is taken from the first command, so setup must produce at least
				// one.
				ai = ArsenalDBMgr.GetInst(lcs[0], GetDefaultSystemColumnInfo());
				// Success means RunEditCmds reports one unit for each command.
				if (lcs.Count != ai.RunEditCmds(lcs, mtTrans))
				{
					// The first failing command's code is preferred; msg.create_fail covers a
					// short count with no recorded error.
					msg = GetLastErrorCode(lcs);
					if (msg == null)
						msg = "msg.create_fail";
				}
			}

			CResponseMessage crmResult = null;
			if (ai != null)
			{
				if (msg != null)
				{
					ai.Rollback(mtTrans);
					crmResult = new CErrorResponseMessage(msg, i_crmInput);
				}
				else
				{
					ai.Commit(mtTrans);
					ai.CloseManualTrans(mtTrans);
					crmResult = new CSuccessResponseMessage(null, i_crmInput);
				}
			}
			// Runs on every path, including after the commit branch has closed the transaction
			// itself.
			mtTrans.aiDB.CloseManualTrans(mtTrans);
			return crmResult;
		}

		/// <summary>
		/// Updates tb_sys_dblock rows keyed by lock_uid from "upd_master" in one transaction. A
		/// count of affected rows different from the command count is reported as
		/// msg.dblock_datachanged.
		/// </summary>
		public CResponseMessage DBLockRefresh(CRequestMessage i_crmInput)
		{
			var mtTrans = GetManualTrans<tb_sys_dblock>();
			ArsenalInterface ai = null;
			string msg;
			if (i_crmInput == null)
			{
				msg = "msg.param_not_expected";
			}
			else
			{
				// 檢測傳進來的搜尋鍵是否有key, table.
				var sarrKeys = new List<string>() { "lock_uid" };
				// The table name is resolved by name ending, so "EnterprizeV4.tb_sys_dblock" needs
				// no assembly prefix.
				var lcs = getUpdListCommand(i_crmInput, i_crmInput.param["upd_master"], "EnterprizeV4.tb_sys_dblock", sarrKeys, out msg);
				if (msg == null)
				{
					ai = ArsenalDBMgr.GetInst(lcs[0], GetDefaultSystemColumnInfo());
					var iaffect = ai.RunEditCmds(lcs, mtTrans);
					msg = GetLastErrorCode(lcs);
					// The command's own error takes priority over the count check.
					if (msg == null && iaffect != lcs.Count)
					{
						msg = "msg.dblock_datachanged";
					}
				}
			}

			CResponseMessage reResult;
			if (msg != null)
			{
				if (ai != null)
				{
					ai.Rollback(mtTrans);
				}
				// On error the transaction is closed even when no command ran.
				mtTrans.aiDB.CloseManualTrans(mtTrans);
				reResult = new CErrorResponseMessage(msg, i_crmInput);
			}
			else
			{
				if (ai != null)
				{
					ai.Commit(mtTrans);
				}
				if (ai != null)
				{
					ai.CloseManualTrans(mtTrans);
				}
				reResult = new CSuccessResponseMessage(null, i_crmInput);
			}
			return reResult;
		}

		/// <summary>
		/// Deletes tb_sys_dblock rows keyed by lock_uid from "del_master" in one transaction, with
		/// the same count rule as DBLockRefresh.
		/// </summary>
		public CResponseMessage DBLockUnlock(CRequestMessage i_crmInput)
		{
			var mtTrans = GetManualTrans<tb_sys_dblock>();
			ArsenalInterface ai = null;
			string msg;
			if (i_crmInput == null)
			{
				msg = "msg.param_not_expected";
			}
			else
			{
				// 檢測傳進來的搜尋鍵是否有key, table.
				var sarrKeys = new List<string>() { "lock_uid" };
				// getDelListCommand adds a manual-log insert before each delete, so lcs holds both
				// kinds.
				var lcs = getDelListCommand(i_crmInput, i_crmInput.param["del_master"], "EnterprizeV4.tb_sys_dblock", sarrKeys, out msg);

				if (msg == null)
				{
					ai = ArsenalDBMgr.GetInst(lcs[0], GetDefaultSystemColumnInfo());
					var iaffect = ai.RunEditCmds(lcs, mtTrans);
					msg = GetLastErrorCode(lcs);

					// The command's own error takes priority over the count check.
					if (msg == null && iaffect != lcs.Count)
					{
						msg = "msg.dblock_datachanged";
					}
				}
			}

			CResponseMessage reResult;

			if (msg != null)
			{
				if (ai != null)
				{
					ai.Rollback(mtTrans);
				}
				mtTrans.aiDB.CloseManualTrans(mtTrans);

				reResult = new CErrorResponseMessage(msg, i_crmInput);
			}
			else
			{
				if (ai != null)
				{
					ai.Commit(mtTrans);
				}
				if (ai != null)
				{
					ai.CloseManualTrans(mtTrans);
				}
				reResult = new CSuccessResponseMessage(null, i_crmInput);
			}
			return reResult;
		}

		/// <summary>
		/// Deletes every lock row whose update_date is at least five minutes old or null, outside
		/// any transaction. Example: at 10:00 a row stamped 09:55 or earlier goes. Its response is
		/// ignored by the lock and delete handlers that call it first.
		/// </summary>
		protected CResponseMessage DBLockCleanExpire(CRequestMessage i_crmInput)
		{
			CResponseMessage re = null;
			// The cutoff is taken once, when the method runs.
			var tbWhrData1 = new WhereNode("update_date", WhereNode.EColumnOperation.EO_LessEqualThan, typeof(tb_sys_dblock), DateTime.Now.AddMinutes(-5));
			var tbWhrData2 = new WhereNode("update_date", WhereNode.EColumnOperation.EO_IsNull, typeof(tb_sys_dblock));
			var tbWhrData3 = new WhereNode(WhereNode.ENodeOperation.EO_Or, tbWhrData1, tbWhrData2);
			var lAll = new List<Command>();
			// SetupDeleteCmd takes the table from the WhereNode's type, here tb_sys_dblock.
			lAll.Add(Command.SetupDeleteCmd(tbWhrData3));
			ArsenalInterface ai = ArsenalDBMgr.GetInst(lAll[0], GetDefaultSystemColumnInfo());
			ai.RunEditCmds(lAll);

			// 發生錯誤.
			var err = GetLastErrorCode(lAll);
			if (err == null)
			{
				re = new CSuccessResponseMessage(null, i_crmInput);
			}

			if (err != null)
			{
				re = new CErrorResponseMessage(err, i_crmInput);
			}

			return re;
		}

		/// <summary>
		/// Uses the request token as the lock row's uid. That is how generateDBUnlockCmdAll and the
		/// except-table unlock find this requester's locks.
		/// </summary>
		protected tb_sys_dblock generateDBLockInst(CRequestMessage i_crmInput, string i_sTableName)
		{
			// dept_id and user_id come from OriRequest's customparam, not from i_crmInput, and
			// both keys must exist.
			var deptID = OriRequest.customparam["dept_id"].ToString();
			var userID = OriRequest.customparam["user_id"].ToString();
			var sProgramName = GetRequestProgramID(i_crmInput);
			var dt = DateTime.Now;
			tb_sys_dblock t = null;
			if (i_crmInput != null)
			{
				// The create and update fields share one timestamp and one user/org pair.
				t = new tb_sys_dblock()
				{
					uid = i_crmInput.token,
					program_uid = sProgramName,
					table_uid = i_sTableName,
					update_org_uid = deptID,
					create_org_uid = deptID,
					create_user_uid = userID,
					update_user_uid = userID,
					update_date = dt,
					create_date = dt
				};
			}

			return t;
		}

		// 這裡的updatetime就當初始更新時間
		protected class checkDBLock
		{
			/// <summary>
			/// 驗證的資料key 值, 基本上是uid.
			/// </summary>
			public string RowID { get; set; }

			/// <summary>
			/// The update time the client last read; checkDBLockAndRun compares it by equality, and
			/// a null time leaves the row out of that condition.
			/// </summary>
			public DateTime? UpdateTime { get; set; }
		}

		// 因為接的資料可能會是多個子table的資料陣列, 需要反過來取得那個table的資料, 是否已經上了鎖.
		// key: 表明.
		// value: 更新過程用到的資料.
		//        key:欄位, value:更新的data.
		protected static Dictionary<string, List<checkDBLock>> getDBLockCheck(object i_oData, string i_sLockTableName, Dictionary<string, Dictionary<string, string>> i_dicTableColumnMapping = null)
		{
			// The time column defaults to "update_date"; a mapping entry for the lock table can
			// rename it.
			var sDefaultColumn = "update_date";
			Dictionary<string, List<checkDBLock>> dicResult = new Dictionary<string, List<checkDBLock>>();

			// Non-array input gives an empty dictionary with no entry for the lock table.
			if (i_oData is JArray arrData)
			{
				List<checkDBLock> ls;
				// 有需要取代的欄位才取代.
				if (i_dicTableColumnMapping != null && i_dicTableColumnMapping.ContainsKey(i_sLockTableName))
				{
					var dicColMapping = i_dicTableColumnMapping[i_sLockTableName];
					if (dicColMapping != null && dicColMapping.ContainsKey("update_date"))
					{
						sDefaultColumn = dicColMapping["update_date"];
					}
				}

				ls = new List<checkDBLock>();
				foreach (JToken d in arrData)
				{
					// Each element needs wheredata.uid and the time column under wheredata.
					var sRowUid = d["wheredata"]["uid"].ToString();
					// The parsed time must equal the stored value exactly, or the later count
					// check reports the data as changed.
					var sDateData = DateTime.Parse(d["wheredata"][sDefaultColumn].ToString(), CultureInfo.CurrentCulture);
					ls.Add(new checkDBLock() { RowID = sRowUid, UpdateTime = sDateData });
				}

				// The result always holds a single key, the lock table name.
				dicResult.Add(i_sLockTableName, ls);
			}

			return dicResult;
		}

		/// <summary>
		/// Reads rows from "del_master".
		/// </summary>
		protected CResponseMessage deleteOneTableRows<T>(CRequestMessage i_crmInput, string i_sLockTableName, Dictionary<string, Dictionary<string, string>> i_dicTableColumnMapping = null) where T : EntityBase, new()
		{
			return deleteOneTableRowsHandler<T>(i_crmInput, "del_master", i_sLockTableName, i_dicTableColumnMapping);
		}

		/// <summary>
		/// Reads rows from "del_detail".
		/// </summary>
		protected CResponseMessage deleteOneTableRowsDetail<T>(CRequestMessage i_crmInput, string i_sLockTableName, Dictionary<string, Dictionary<string, string>> i_dicTableColumnMapping = null) where T : EntityBase, new()
		{
			return deleteOneTableRowsHandler<T>(i_crmInput, "del_detail", i_sLockTableName, i_dicTableColumnMapping);
		}

		/// <summary>
		/// Deletes the listed rows of T only if their times still match and no other lock covers
		/// them. Expired locks are cleared first. The rows' uids go into a single IN delete, and
		/// this token's lock rows are removed in the same transaction. Example: uids u1 and u2 give
		/// a delete where uid IN (u1, u2), plus a delete on tb_sys_dblock where uid = token.
		/// </summary>
		protected CResponseMessage deleteOneTableRowsHandler<T>(CRequestMessage i_crmInput, string i_Key, string i_sLockTableName, Dictionary<string, Dictionary<string, string>> i_dicTableColumnMapping = null) where T : EntityBase, new()
		{
			string sMsg = null;
			CResponseMessage cResult = null;
			if (i_crmInput == null)
			{
				sMsg = "msg.param_not_expected";
			}
			else
			{
				// Its response is ignored; expired locks should not block this delete.
				DBLockCleanExpire(i_crmInput);

				// 先模糊檢查最簡單的參數格式.
				Type t = typeof(T);
				// The request entry at i_Key must be a JArray, or the lock table key will be
				// missing below.
				var dicArg = getDBLockCheck(i_crmInput.param[i_Key], i_sLockTableName, i_dicTableColumnMapping);
				var sArgUids = new List<string>();
				foreach (checkDBLock di in dicArg[i_sLockTableName])
				{
					sArgUids.Add(di.RowID);
				}

				// 1.刪除master & 2.刪除鎖住資料的所有紀錄
				var lAll = new List<Command>();
				// The entity type T sets the table; only uid is matched.
				lAll.Add(Command.SetupDeleteCmd(new WhereNode("uid", WhereNode.EColumnOperation.EO_In, t, sArgUids.ToArray())));

				// Clearing this token's locks is part of the same transaction as the delete.
				lAll.Add(generateDBUnlockCmdAll(i_crmInput));
				// Both commands run only after the time and lock checks pass, and roll back
				// together on failure.
				cResult = checkDBLockAndRun(i_crmInput, dicArg, lAll, i_dicTableColumnMapping);
			}

			if (sMsg != null)
			{
				cResult = new CErrorResponseMessage(sMsg, i_crmInput);
			}

			return cResult;
		}

		/// <summary>
		/// Takes a lock on a row of i_sLockTableName for this token. With i_bUnlock it first reads
		/// this token's lock for that table and clears the token's other locks, except the listed
		/// tables. When such a lock existed, it also returns the locked record's uid and time as
		/// "Record". Then it inserts a new lock row after checkDBLockAndRun has verified the rows
		/// in param[i_key].
		/// </summary>
		protected CResponseMessage lockOneTableOneRow(CRequestMessage i_crmInput, string i_key, string i_sLockTableName, bool i_bUnlock = false, List<string> i_lsExceptTables = null, Dictionary<string, Dictionary<string, string>> i_dicTableColumnMapping = null)
		{
			string sMsg = null;
			CResponseMessage cResult = null;
			QueryResponse qRecord = null;
			if (i_crmInput == null)
			{
				sMsg = "msg.param_not_expected";
			}
			else
			{
				// Its response is ignored, as in deleteOneTableRowsHandler.
				DBLockCleanExpire(i_crmInput);

				// 解鎖同時編輯的紀錄.
				if (i_bUnlock)
				{
					// A mapping that is given must contain the lock table, or the indexer throws.
					var sUpdateTimeKey = i_dicTableColumnMapping == null ? "update_date" : i_dicTableColumnMapping[i_sLockTableName]["update_date"].ToString(CultureInfo.CurrentCulture);

					// Looks for this token's lock on the named table before the locks are cleared.
					Command cmd = Command.SetupSelectCmd(new tb_sys_dblock(), new tb_sys_dblock() { uid = i_crmInput.token, table_uid = i_sLockTableName });

					ArsenalInterface ai = ArsenalDBMgr.GetInst(cmd, GetDefaultSystemColumnInfo());

					var tbParam = ai.RunQuerySingleORM<tb_sys_dblock>(cmd);

					// This delete runs without the transaction, so it stays applied even if the
					// new lock is refused later.
					ai.RunEditSingleCmd(generateDBUnlockCmdExceptTable(i_crmInput, i_lsExceptTables));

					// 解完鎖之後.
					if (tbParam != null)
					{
						// A one-block query that reads uid and the time column of the locked
						// table.
						var qTD = new QueryJsonElementCollection();
						var dReadCondition = new Dictionary<string, string>();
						var qMaster = qTD.GetInst();
						qMaster.table = i_sLockTableName;
						qMaster.displaycols = new List<string>() { "uid", sUpdateTimeKey };
						dReadCondition.Add("uid", tbParam.uid);

						qMaster.dicwherecols = dReadCondition;
						qTD.Add(qMaster);

						sMsg = MakeSelectJoinByBlocks(qTD, out var cmdS);
						if (sMsg == null)
						{
							// Trimmed values and no total count are all that is needed for the
							// returned record.
							cmdS.UseSQLTrim = true;
							cmdS.NeedCount = false;

							qRecord = new QueryResponse(ai.RunQueryDataSet(cmdS), null);
						}
					}
				}

				if (sMsg == null)
				{
					// 沒有指定的參數..嚴重參數解析錯誤.
					if (!(i_crmInput.param.ContainsKey(i_key)))
					{
						sMsg = "msg.param_not_expected";
					}
					else
					{
						// Rows are read with the table's column mapping when one exists; otherwise
						// "update_date" is used.
						var getParam = getCheckDBLock(i_crmInput, i_key, i_dicTableColumnMapping != null && i_dicTableColumnMapping.ContainsKey(i_sLockTableName) ? i_dicTableColumnMapping[i_sLockTableName] : null);

						// 1.新增本次使用鎖
						var lAll = new List<Command>();
						// The new lock row is the only command; checkDBLockAndRun runs it once
						// both checks pass.
						var cmdLock = Command.SetupInsertCmd(generateDBLockInst(i_crmInput, i_sLockTableName));
						lAll.Add(cmdLock);

						// 最後檢查之後才做動作..
						var lCheck = new Dictionary<string, List<checkDBLock>>()
						{
							{ i_sLockTableName ,getParam},
						};
						// cResult may be an error response; Record is still attached to it below.
						cResult = checkDBLockAndRun(i_crmInput, lCheck, lAll, i_dicTableColumnMapping);

						// 編輯紀錄可能需要回傳給傾聽者.
						if (qRecord != null)
						{
							// Only present when the unlock step found an earlier lock.
							cResult.param.Add("Record", qRecord);

							// "updatetype":{"update_date":"update_time","uid":"record_uid"}
							if (i_dicTableColumnMapping != null)
							{
								// The caller also gets the column mapping, so it can read the
								// renamed fields in Record.
								cResult.param.Add("updatetype", i_dicTableColumnMapping[i_sLockTableName]);
							}
						}
					}
				}
			}

			if (sMsg != null)
			{
				cResult = new CErrorResponseMessage(sMsg, i_crmInput);
			}

			return cResult;
		}

		/// <summary>
		/// 產生解鎖command.
		/// </summary>
		/// <param name="i_crmInput">Crm input.</param>
		/// <param name="i_lsNotRemovedTables">I ls not removed tables.</param>
		protected static Command generateDBUnlockCmdExceptTable(CRequestMessage i_crmInput, List<string> i_lsNotRemovedTables = null)
		{
			// Builds a delete of this token's lock rows, or returns null for a null request. With
			// a table list it also requires table_uid to differ from each one. Example: ["A","B"]
			// gives uid = token AND (table_uid <> A AND table_uid <> B).
			Command c = null;
			if (i_crmInput != null)
			{
				var tbWhrNode1 = new WhereNode("uid", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), i_crmInput.token);
				WhereNode tbWhrNode;
				// Without a list, every lock row of this token is removed.
				if (i_lsNotRemovedTables == null)
				{
					tbWhrNode = tbWhrNode1;
				}
				else
				{
					// 對每個存在的tables都找他的主體uid?
					var tbWhrNode2List = new List<WhereNode>();
					foreach (string t in i_lsNotRemovedTables)
					{
						WhereNode tbWhrNode2r = new WhereNode("table_uid", WhereNode.EColumnOperation.EO_NotEqual, typeof(tb_sys_dblock), t);
						tbWhrNode2List.Add(tbWhrNode2r);
					}

					var tbWhrNode2 = new WhereNode(WhereNode.ENodeOperation.EO_And, tbWhrNode2List.ToArray());
					tbWhrNode = new WhereNode(WhereNode.ENodeOperation.EO_And, tbWhrNode1, tbWhrNode2);
				}
				c = Command.SetupDeleteCmd(tbWhrNode);
			}
			return c;
		}

		/// <summary>
		/// Deletes every lock row whose uid is this request's token; returns null for a null
		/// request.
		/// </summary>
		protected static Command generateDBUnlockCmdAll(CRequestMessage i_crmInput)
		{
			if (i_crmInput == null)
				return null;

			var sid = i_crmInput.token;
			return Command.SetupDeleteCmd(new WhereNode("uid", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), sid));
		}

		/// <summary>
		/// Runs the lock checks and then i_lcCmds in one manual transaction on tb_sys_dblock's
		/// connection. First, per table, it counts the rows whose uid and time still equal the
		/// client's values; a count different from the entry count means the data changed. Next it
		/// looks for lock rows on those rows, read with UseUpdateFor; any hit refuses the edit. Any
		/// message rolls back, otherwise it commits; the transaction is always closed.
		/// </summary>
		protected CResponseMessage checkDBLockAndRun(CRequestMessage i_crmInput, Dictionary<string, List<checkDBLock>> i_dicChecks, List<Command> i_lcCmds, Dictionary<string, Dictionary<string, string>> i_dicTableColumnMapping = null)
		{
			string sMsg = null;
			CResponseMessage crResult = null;
			// The transaction is opened before any check, so every query and edit below shares it.
			var mtTrans = this.GetManualTrans<tb_sys_dblock>();

			if (i_dicChecks == null)
			{
				sMsg = "msg.param_not_expected";
			}
			else
			{
				// 依序判定每張表是否有符合資料, 可能会是多張資料表要異動 檢查, 一張表用一個join指令...
				foreach (string t in i_dicChecks.Keys)
				{
					// Each table gets its own one-block COUNT query.
					var qTD = new QueryJsonElementCollection();
					var qWhr = qTD.GetInst();
					qWhr.table = t;
					// Only the count of matching uids is selected.
					qWhr.displaycols = new List<string>() { QueryJsonElement.COUNT("uid") };

					var lor = new List<WhereNode>();
					List<checkDBLock> lsData = i_dicChecks[t];
					// Example: u1 at t1 and u2 at t2 give (uid=u1 AND time=t1) OR (uid=u2 AND
					// time=t2); a count of 2 passes, while 1 means a row was changed or deleted.
					foreach (checkDBLock c in lsData)
					{
						if (c.UpdateTime != null)
						{
							WhereNode tbCheckWhrNode2;
							// 如果有parse過欄位名稱, 才使用該名稱.
							if (i_dicTableColumnMapping != null && i_dicTableColumnMapping.ContainsKey(t) && i_dicTableColumnMapping[t].ContainsKey("update_date"))
							{
								// The mapped column name replaces update_date when the mapping has
								// an entry for this table.
								tbCheckWhrNode2 = new WhereNode(i_dicTableColumnMapping[t]["update_date"], WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), c.UpdateTime);
							}
							else
							{
								tbCheckWhrNode2 = new WhereNode("update_date", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), c.UpdateTime);
							}

							WhereNode tbCheckWhrNode = new WhereNode(WhereNode.ENodeOperation.EO_And, new WhereNode("uid", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), c.RowID), tbCheckWhrNode2);
							lor.Add(tbCheckWhrNode);
						}
					}

					// 如果該table沒輸入checkDBLock就略過他的檢查
					if (lor.Count != 0)
					{
						// Entries are ORed, so each matching row adds one to the count.
						qWhr.wherecols = new WhereNode(WhereNode.ENodeOperation.EO_Or, lor.ToArray());
						qTD.Add(qWhr);

						sMsg = MakeSelectJoinByBlocks(qTD, out var cm);
						if (sMsg != null)
						{
							break;
						}

						// Runs inside mtTrans, so the check sees the same transaction state as the
						// edit.
						var dbrs = ArsenalDBMgr.GetInst(cm, GetDefaultSystemColumnInfo()).RunQueryDataSet(cm, mtTrans);
						sMsg = GetLastErrorCode(cm);
						if (sMsg != null)
						{
							break;
						}

						var cont = QueryJsonElement.GetFirstValue(dbrs);
						// A missing count is treated like a mismatch.
						if (cont == null || Convert.ToInt32(cont, CultureInfo.CurrentCulture) != lsData.Count)
						{
							sMsg = "msg.dblock_datachanged";
							break;
						}
					}
				}

				// 判定要異動的表是否可以進行異動, 子table的資料可能被加入的table存在.
				// 根據translist換出多個tableInfo, 並判定是否所有table都沒有join鎖資訊, 符合則產出command list進行 新增&存檔 工作.

				if (sMsg == null)
				{
					// Second stage: a single query over tb_sys_dblock covering every checked row
					// of every table.
					var qTD1 = new QueryJsonElementCollection();
					var qWhr1 = qTD1.GetInst();
					qWhr1.table = "EnterprizeV4.tb_sys_dblock";
					qWhr1.displaycols = new List<string>() { "uid" };

					var lor1 = new List<WhereNode>();
					foreach (string t in i_dicChecks.Keys)
					{
						List<checkDBLock> lsData = i_dicChecks[t];
						if (lsData.Count != 0)
						{
							foreach (checkDBLock c in lsData)
							{
								// The lock row must name this table and use the checked row's id
								// as its uid.
								WhereNode tbCheckWhrNode2 = new WhereNode("table_uid", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), t);
								WhereNode tbCheckWhrNode1 = new WhereNode("uid", WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_dblock), c.RowID);
								lor1.Add(new WhereNode(WhereNode.ENodeOperation.EO_And, tbCheckWhrNode2, tbCheckWhrNode1));
							}
						}
					}
					qWhr1.wherecols = new WhereNode(WhereNode.ENodeOperation.EO_Or, lor1.ToArray());
					qTD1.Add(qWhr1);
					sMsg = MakeSelectJoinByBlocks(qTD1, out var cmd);

					if (sMsg == null)
					{
						// The rows read here are held by the transaction until it commits or rolls
						// back, so locks cannot appear between this check and the edit.
						cmd.UseUpdateFor = true; // 比 RepeatableRead 更安全, 但會鎖table.

						// 真正判定是否可以存檔的code.
						var xdbrs = mtTrans.aiDB.RunQueryDataSet(cmd, mtTrans);
						sMsg = GetLastErrorCode(cmd);
						if (sMsg == null)
						{
							// Any matching lock row refuses the edit.
							if (xdbrs.Total != 0)
							{
								sMsg = "msg.dblock_alreadylocked";
							}
							else
							{
								// The edits run in the same transaction as the checks, so they
								// commit or roll back together.
								mtTrans.aiDB.RunEditCmds(i_lcCmds, mtTrans);
								sMsg = GetLastErrorCode(i_lcCmds);
								if (sMsg == null)
								{
									crResult = new CSuccessResponseMessage(null, i_crmInput);
								}
							}
						}
					}
				}
			}

			if (sMsg != null)
			{
				// Every failure, including a mismatch or an existing lock, rolls back the edits.
				mtTrans.aiDB.Rollback(mtTrans);
				crResult = new CErrorResponseMessage(sMsg, i_crmInput);
			}
			else
			{
				// Commit happens only when no message was set at any stage.
				mtTrans.aiDB.Commit(mtTrans);
			}

			// Closed on both paths.
			mtTrans.aiDB.CloseManualTrans(mtTrans);
			return crResult;
		}

		/// <summary>
		/// Reads uid and update_date from each element of param[i_key], either from its "wheredata"
		/// or from the element itself. The column name is fixed; getCheckDBLock allows a mapped
		/// one.
		/// </summary>
		protected static List<checkDBLock> getCheckDBLocks(CRequestMessage i_crmInput, string i_key)
		{
			List<checkDBLock> dicRe = new List<checkDBLock>();
			if (i_crmInput != null && i_key != null)
			{
				// The entry must be a JArray.
				var ja = i_crmInput.param[i_key] as JArray;
				foreach (JToken j in ja)
				{
					JToken jtData;
					if (j.ToObject<Dictionary<string, JToken>>().ContainsKey("wheredata"))
					{
						// 目前會這麼傳: {"wheredata": { "lock_uid": "8cf3b4fc-b93f-419b-9feb-db75bc1d2f26","lock_table_uid": "EnterprizeV4.ts_sys_dblock"},"data": {}
						jtData = j["wheredata"];
					}
					else
					{
						jtData = j;
					}

					var sID = jtData["uid"].ToString();
					// The time is parsed with the current culture and compared by equality later.
					var sDate = DateTime.Parse(jtData["update_date"].ToString(), CultureInfo.CurrentCulture);
					dicRe.Add(new checkDBLock() { RowID = sID, UpdateTime = sDate });
				}
			}
			return dicRe;
		}

		// 鎖table內一的某個key.
		protected static List<checkDBLock> getCheckDBLock(CRequestMessage i_crmInput, string i_key, Dictionary<string, string> i_dicColumnMapping = null)
		{
			// Same as getCheckDBLocks, except the time column can be renamed through the mapping's
			// "update_date" entry. A null request, key or param gives an empty list.
			var dicRe = new List<checkDBLock>();
			if (i_crmInput != null && i_key != null && i_crmInput.param != null)
			{
				var ja = i_crmInput.param[i_key] as JArray;
				foreach (JToken j in ja)
				{
					JToken jtData;
					if (j.ToObject<Dictionary<string, JToken>>().ContainsKey("wheredata"))
					{
						// 目前會這麼傳: {"wheredata": { "lock_uid": "8cf3b4fc-b93f-419b-9feb-db75bc1d2f26","lock_table_uid": "EnterprizeV4.ts_sys_dblock"},"data": {}
						jtData = j["wheredata"];
					}
					else
					{
						jtData = j;
					}

					var sID = jtData["uid"].ToString();
					var sUpdateColName = "update_date";

					// Only an "update_date" entry in the mapping changes the column; other entries
					// are ignored here.
					if (i_dicColumnMapping != null && i_dicColumnMapping.ContainsKey("update_date"))
					{
						sUpdateColName = i_dicColumnMapping["update_date"];
					}

					// The element must hold the mapped column, or the parse fails.
					var sDate = DateTime.Parse(jtData[sUpdateColName].ToString(), CultureInfo.CurrentCulture);
					dicRe.Add(new checkDBLock() { RowID = sID, UpdateTime = sDate });
				}
			}
			return dicRe;
		}

		/// <summary>
		/// 產生manualtrans
		/// </summary>
		/// <returns>The manual trans.</returns>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public ArsenalInterface.ManualTrans GetManualTrans<T>() where T : EntityBase, new()
		{
			// The select on a new T is never executed; it only picks the connection. T therefore
			// decides which database the transaction runs on. aiDB and Command are attached so
			// callers can roll back, commit and close through the transaction alone.
			var cmd = Command.SetupSelectCmd(new T());
			var ai = ArsenalDBMgr.GetInst(cmd, GetDefaultSystemColumnInfo());
			var t = ai.GetManualTrans(cmd);
			t.aiDB = ai;
			t.Command = cmd;

			return t;
		}

		/// <summary>
		/// 取得entity的value as dictionary object.
		/// </summary>
		/// <param name="i_eb">I eb.</param>
		public static Dictionary<string, object> EntityToDic(EntityBase i_eb)
		{
			// Every public property goes in under its own name, null values included; a null
			// entity gives an empty dictionary.
			var dicResult = new Dictionary<string, object>();
			if (i_eb != null)
			{
				foreach (PropertyInfo pi in i_eb.GetType().GetProperties())
				{
					dicResult.Add(pi.Name, pi.GetValue(i_eb, null));
				}
			}

			return dicResult;
		}

		/// <summary>
		/// 取得上傳檔案資訊
		/// </summary>
		/// <returns>The file upload info.</returns>
		public override FileUploadInfo GetFileUploadInfo()
		{
			return new FileUploadInfo() { Logger = Logger, RootPath = RootPath };
		}

		/// <summary>
		/// Maps a database column name to the CLR property whose ColumnMiscAttribute COLUMN_NAME
		/// matches it exactly, case-sensitive. Returns the first match, or null.
		/// </summary>
		public static string GetRealPropertyName(Type i_t, string i_sName)
		{
			string sRealName = null;

			if (i_t != null)
			{
				foreach (PropertyInfo pi in i_t.GetProperties())
				{
					var a = EntityUtil.GetPropertyAttribute<ColumnMiscAttribute>(pi);
					if (a != null)
					{
						if (a.Data != null)
						{
							// Properties without the attribute, or without attribute data, are
							// skipped.
							if (a.Data.COLUMN_NAME == i_sName)
							{
								sRealName = pi.Name;
								break;
							}
						}
					}
				}
			}

			return sRealName;
		}

		/// <summary>
		/// Returns null when "qry_master" is missing, but an empty list when it is present but not
		/// an array.
		/// </summary>
		protected static List<Dictionary<string, object>> getQryParameterList(CRequestMessage i_crmInput)
		{
			if (i_crmInput == null || i_crmInput.param == null || !(i_crmInput.param.ContainsKey("qry_master")))
			{
				return null;
			}
			// Each qry_master element becomes one dictionary, one block per element.
			return getParameterList((i_crmInput.param["qry_master"]));
		}

		/// <summary>
		/// Non-array input gives an empty list.
		/// </summary>
		protected static List<Dictionary<string, object>> getParameterList(object i_dicData)
		{
			List<Dictionary<string, object>> dicRe = new List<Dictionary<string, object>>();
			if (i_dicData is JArray)
			{
				// 非典型的outer joni: t1 join t2 on t1.uid = t2.uid where t1.xxx
				foreach (JToken j in (i_dicData as JArray))
				{
					// 對一個blcok操作
					dicRe.Add(j.ToObject<Dictionary<string, object>>());
				}
			}

			return dicRe;
		}

		// 依照jdata把每一牙資料要進dataset
		protected static List<Command> getQryListCommand(JArray i_jaDataArray, string i_sTbName, out string o_sMsg, Dictionary<string, List<string>> i_aliascols = null, bool i_distinct = false, bool i_bUseFullSelect = false, List<string> i_lColumnName = null, EntityBaseExtension.EColumnFilter i_ecfFilter = EntityBaseExtension.EColumnFilter.ES_NO_CREATE)
		{
			// Builds one select per object element of the array; non-object elements are skipped
			// by OfType. Columns come from SetFullDirtyEx with the filter, from the given names,
			// or from the entity's defaults. When the table name cannot be resolved, it stops and
			// returns the commands built so far with msg.param_not_expected.
			string sMsg = null;
			var llc = new List<Command>();

			// 非典型的outer joni: t1 join t2 on t1.uid = t2.uid where t1.xxx
			foreach (JObject j in i_jaDataArray.OfType<JObject>())
			{
				// 解析要加入的data data是一個entity的data.
				object oInst;
				// A new instance is created for every element, so the dirty flags do not carry
				// over between commands.
				sMsg = getEntity(i_sTbName, out oInst);
				var eb = oInst as EntityBase;

				if (i_bUseFullSelect)
				{
					// Full select wins over i_lColumnName when both are given.
					eb.SetFullDirtyEx(i_ecfFilter);
				}
				else if (i_lColumnName != null)
				{
					eb.SetDirty(i_lColumnName.ToArray());
				}

				// 找不到entity name
				if (sMsg != null)
				{
					sMsg = "msg.param_not_expected";
					break;
				}
				// 建立where物件.
				Dictionary<string, string> dicWhere = null;
				// Without "wheredata" the select has no conditions from the request.
				if (j.ContainsKey("wheredata"))
					dicWhere = j["wheredata"].ToObject<Dictionary<string, string>>();

				List<Tuple<string, string>> lOrder = null;
				// "orderdata" elements are Tuple<string,string>, which deserialize from Item1
				// (column) and Item2 (direction).
				if (j.ContainsKey("orderdata"))
				{
					// 照資料庫指定順序回傳... Tuple<欄位, DESC|ASC>
					lOrder = j["orderdata"].ToObject<List<Tuple<string, string>>>();
				}
				else if (eb.GetType().GetProperties().FirstOrDefault(f => f.Name == "create_date") != null)
				{
					// 如果該table有create_date的欄位, 他會用create_date給予預設排序..
					lOrder = new List<Tuple<string, string>>() { new Tuple<string, string>("create_date", "DESC"), };
				}

				// The alias columns and the distinct flag apply to every command in the list.
				Command cmd = Command.SetupSelectCmdByParam(eb, dicWhere, lOrder, i_aliascols, i_distinct);
				llc.Add(cmd);
			}

			o_sMsg = sMsg;
			return llc;
		}

		/// <summary>
		/// 使用jobject的資料填充ebInsert的資料, 還有在i_dicAddData這個dictionary的key會取代data原本的值, 可以用來加入SessionInfo資料,
		/// 此fun會回傳除了主本資料外, 上傳檔案也需要用到的子collection - commandlist, 要生出來的command list建議在檔案資料本身出來後再放到系統table之後
		/// </summary>
		/// <returns>Std out string which will present error message.</returns>
		/// <param name="i_crmInput">I CRM input.</param>
		/// <param name="ebInsert">Eb insert.</param>
		/// <param name="jdata">Jdata.</param>
		/// <param name="o_lcCmds">若檔案上傳就一起處理檔案.</param>
		/// <param name="i_dicAddData">I dic add data.</param>
		/// <param name="i_bIsCreate">Is create.</param>
		protected static string valueAssignment(CRequestMessage i_crmInput, EntityBase ebInsert, JObject jdata, out List<Command> o_lcCmds, Dictionary<string, string> i_dicAddData = null, bool i_bIsCreate = false)
		{
			// Fills ebInsert from jdata. Scalar values go in as strings, and each array value is
			// handled as one uploaded file: it is saved under EP_FILE/files/<update_user_uid>/, an
			// upload-log insert is created for it, and the property is set to the log uid.
			// i_dicAddData entries then override or add keys. In create mode a missing or
			// "creating" uid becomes a new GUID. The upload-log commands come back through
			// o_lcCmds only when FillData fails on no key.
			string sMsg = null;
			List<Command> lcCmds = null;
			if (i_crmInput == null || ebInsert == null)
			{
				sMsg = "msg.param_not_expected";
			}
			else
			{
				var lcsResult = new List<Command>();
				var dicData = new Dictionary<string, object>();

				if (jdata == null)
				{
					sMsg = "msg.param_not_expected";
				}
				else
				{
					// Property order in jdata sets the order of the upload-log commands.
					foreach (JProperty j in jdata.Properties())
					{
						var t = j.Value;

						// 判定project是否包含upload檔案格式, 包含就@!@別, 不包含就直接塞入..
						JArray taFile;
						// Any array-valued property is treated as a file upload, not as a list of
						// values.
						if ((taFile = t as JArray) != null)
						{
							// Creates EP_FILE/files under RootPath if needed.
							var sFilePath = generateUploadFolderPath("files");

							var sb = new StringBuilder();

							// Only the first file in the array is stored.
							var uf = taFile[0].ToObject<Dictionary<string, object>>();
							var bc = new UploadFiles()
							{
								UploadName = uf["name"].ToString(),
							};
							var sbase64 = (string)uf["bstring"];
							int iBase64Lv1Cut;

							// 腳本轉出來的字串第一個應該是audio/vidio/...,後面才是base64的字串.
							bc.FileMeta = sbase64.Substring(0, (iBase64Lv1Cut = sbase64.IndexOf(',', StringComparison.OrdinalIgnoreCase)));

							// Expects a value like "data:audio/wav;base64,<payload>": the text
							// before the first comma is kept as FileMeta, and the text after it is
							// decoded. A value with no comma gives IndexOf -1, and Substring then
							// throws.
							var bFile = Convert.FromBase64String(sbase64.Substring(iBase64Lv1Cut + 1));
							// Needs customparam["sessionuser"] to hold a tb_sys_session; each
							// user's files go in a folder named by update_user_uid.
							var sFullPathFolder = Path.Combine(sFilePath, (i_crmInput.customparam["sessionuser"] as tb_sys_session).update_user_uid);
							if (!Directory.Exists(sFullPathFolder))
							{
								Directory.CreateDirectory(sFullPathFolder);
							}
							// The file name is a millisecond timestamp plus the original
							// extension, so two uploads by the same user in the same millisecond
							// collide.
							var sFullPath = Path.Combine(sFullPathFolder, string.Format(CultureInfo.CurrentCulture, "{0}{1}", DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.CurrentCulture), Path.GetExtension(uf["name"].ToString())));
							File.WriteAllBytes(sFullPath, bFile);
							bc.FilePath = sFullPath;

							// The log row's uid is what the entity property stores. Its path is
							// relative, made by cutting RootPath's length off the full path.
							var uid = Guid.NewGuid().ToString();

							// 把upload log insert加到db local list.
							lcsResult.Add(Command.SetupInsertCmd(new tb_sys_uploadlog() { uid = uid, module = i_crmInput.module, name = uf["name"].ToString(), path = sFullPath.Substring(RootPath.Length) }));
							// sb is new for each property, so the stored value is always a single
							// uid.
							if (sb.Length == 0)
							{
								sb.Append(uid);
							}
							else
							{
								sb.Append(";" + uid);
							}

							if (sb.Length != 0)
								dicData.Add(j.Name, sb.ToString());
						}
						else
						{
							// Non-array tokens are converted to string; JSON null gives null.
							dicData.Add(j.Name, t.Value<string>());
						}
					}

					// i_dicAddData, 這是系統處理需要的資料, 要用key的部分去覆蓋/加入dictionary
					if (i_dicAddData != null)
					{
						// These keys override request data, so system values such as session
						// fields cannot be replaced by the client.
						foreach (var v1 in i_dicAddData.Keys)
						{
							if (dicData.ContainsKey(v1))
							{
								dicData[v1] = i_dicAddData[v1];
							}
							else
							{
								dicData.Add(v1, i_dicAddData[v1]);
							}
						}
					}

					// 新增資料只能有一個uid, 其他的會被mask掉?
					// Because IOS can't set 'NULL' value, so add a condition to deal with this situation.
					if (i_bIsCreate)
					{
						// 流程是: jObject把create中被設定為null的值拿掉;
						//         此處判斷是否存在, 並且是creating值(設定ios/ts可用), 就給他一個新的uid;
						//         沒有的話就新生出來一個.
						if (dicData.ContainsKey("uid"))
						{
							// "creating" is the agreed placeholder meaning "make a uid here".
							if (dicData["uid"].ToString() == "creating")
							{
								dicData["uid"] = Guid.NewGuid().ToString();
							}
						}
						else
						{
							// A missing uid also gets a new GUID in create mode.
							dicData.Add("uid", Guid.NewGuid().ToString());
						}
					}

					// Because IOS can't set 'NULL' value, so add a condition to deal with this situation.
					if (i_bIsCreate && dicData.ContainsKey("uid") && dicData["uid"].ToString() == "creating")
					{
						dicData.Remove("uid");
					}

					// EF_AllOrFail rejects the whole fill when any key fails. Files already
					// written above then stay on disk without a returned log command.
					var arsError = ebInsert.FillData(dicData, EntityBase.EFillDataPolicy.EF_AllOrFail);
					if (arsError.Count != 0)
					{
						// 進到這裡只有一個結論, 參數解析錯誤, 資料在前端就有問題.
						sMsg = "msg.param_not_expected";
					}
					else
					{
						lcCmds = lcsResult;
					}
				}
			}
			o_lcCmds = lcCmds;
			return sMsg;
		}

		// 用指定entity type & join data & whereparam 來解析要insert的 entity-sql group list
		protected List<Command> getAddListCommand(CRequestMessage i_crmInput, object i_oAllItems, string i_sTbName, out string o_sMsg)
		{
			// Builds, for each array element, the manual-log insert, then any upload-log inserts,
			// then the entity insert, in that order. The first message stops the loop, and the
			// list built so far comes back with it.
			string sMsg = null;
			var lResult = new List<Command>();
			if (i_oAllItems is JArray)
			{
				// Elements that convert to null are skipped.
				foreach (JToken j in i_oAllItems as JArray)
				{
					var dtItem = j.ToObject<Dictionary<string, object>>();
					if (dtItem != null)
					{
						// 解析要加入的data
						// "data": { "title": "公告14", "content": "公告內容14內文A",
						object oInst;
						// A new instance per element, resolved by name ending.
						sMsg = getEntity(i_sTbName, out oInst);
						if (sMsg != null)
						{
							sMsg = "msg.param_not_expected";
							break;
						}

						EntityBase eb = oInst as EntityBase;
						List<Command> lcAddCmds;
						// Create mode: the uid is generated unless one was sent.
						sMsg = valueAssignment(i_crmInput, eb, dtItem["data"] as JObject, out lcAddCmds, null, true);
						if (sMsg != null)
						{
							break;
						}

						// These run after the fill, so they see the values from the request.
						if (ldgModifyCreateInstance.Any())
						{
							foreach (var item in ldgModifyCreateInstance)
							{
								// The instance is passed by ref; the first non-null message ends
								// this item and the whole loop.
								sMsg = item.Invoke(i_crmInput, ref oInst);
								if (sMsg != null)
								{
									break;
								}
							}
							if (sMsg != null)
							{
								break;
							}
						}
						// 檢測是否修改紀錄, 獲得命令
						sMsg = getManualLog(i_crmInput, dtItem, "insertsql", out var lcSaveLog);
						// The log is built from the element's "data" values before the insert is
						// added.
						if (sMsg != null)
						{
							break;
						}

						// The log comes before the insert in the list.
						if (lcSaveLog != null)
						{
							lResult.Add(lcSaveLog);
						}

						// Upload-log rows are placed before the entity that points to them.
						if (lcAddCmds != null && lcAddCmds.Count > 0)
							lResult.AddRange(lcAddCmds);

						// The entity insert is always last for its element.
						var lCmd = Command.SetupInsertCmd(eb);

						lResult.Add(lCmd);
					}
				}
			}
			o_sMsg = sMsg;

			return lResult;
		}

		// 解析要update的 command list 需要用where來判定
		protected List<Command> getUpdListCommand(CRequestMessage i_crmInput, object i_oItems, string i_sTbName, List<string> i_saUpdKeys, out string o_sMsg)
		{
			// Each element needs "wheredata"; its "data" fills the entity without create rules.
			// The WHERE is an AND of equality on each key in i_saUpdKeys, all of which must be
			// present and non-blank. Example: keys ["uid"] with wheredata {"uid":"x","name":"y"}
			// updates where uid = 'x'; "name" is not used. Upload inserts come first, then the
			// manual log, the update, and any post-command output.
			var blCheck = true;
			string sMsg = null;
			var lResult = new List<Command>();
			if (i_oItems is JArray)
			{
				ArsenalInterface ai = null;

				foreach (JToken j in i_oItems as JArray)
				{
					var dtItem = j.ToObject<Dictionary<string, object>>();
					// A missing "wheredata" ends the whole list with msg.param_not_expected.
					if (dtItem.ContainsKey("wheredata") == false)
					{
						sMsg = "msg.param_not_expected";
						break;
					}

					// 解析要加入的data
					// "data": { "title": "公告14", "content": "公告內容14內文A",
					sMsg = getEntity(i_sTbName, out var oInst);
					if (sMsg != null)
					{
						sMsg = "msg.param_not_expected";
						break;
					}

					Type t = oInst.GetType();
					EntityBase ebData = oInst as EntityBase;
					List<Command> lcCmds;
					// Non-create mode, so the uid is left as sent.
					sMsg = valueAssignment(i_crmInput, ebData, dtItem["data"] as JObject, out lcCmds, null, false);
					if (sMsg != null)
					{
						break;
					}

					if (lcCmds != null && lcCmds.Count > 0)
					{
						lResult.AddRange(lcCmds);
					}

					// 檢測是否修改紀錄, 獲得命令
					sMsg = getManualLog(i_crmInput, dtItem, "updatesql", out var lcSaveLog);
					// The log comes from the element's "updatedif" list.
					if (sMsg != null)
					{
						break;
					}

					if (lcSaveLog != null)
					{
						lResult.Add(lcSaveLog);
					}


					// 用來更新的where字串:{"uid":"e596a8a4-bb84-4c59-b2ea-195415fc5ba3"},
					var dicWhr = new Dictionary<string, object>();

					// Must be a JObject; JProperty2Dic fills dicWhr from it.
					var jWhr = dtItem["wheredata"] as JObject; // where condition.

					// JProperty2Dic is not shown in this class; any message it returns is reported
					// as msg.param_not_expected.
					sMsg = JProperty2Dic(jWhr, ref dicWhr);
					if (sMsg != null)
					{
						sMsg = "msg.param_not_expected";
						break;
					}

					// 傳進來的where要求檢測是否有對應的key.
					WhereNode tbWhrNode = null;
					var lw = new List<WhereNode>();
					// Every listed key must appear in wheredata with a value; one failure rejects
					// the request.
					if (i_saUpdKeys != null)
					{
						foreach (string wd in i_saUpdKeys)
						{
							// 沒有參數就失敗.
							if (!dicWhr.ContainsKey(wd))
							{
								// blCheck is never reset, so one bad element ends the whole loop.
								blCheck = false;
								break;
							}
							// 參數沒值就失敗.
							if (string.IsNullOrWhiteSpace(dicWhr[wd].ToString()) || dicWhr[wd] == null)
							{
								blCheck = false;
								break;
							}

							// Each key is matched by equality against the entity type's column.
							var tbWhrNodetmp = new WhereNode(wd, WhereNode.EColumnOperation.EO_Equal, t, dicWhr[wd]);
							lw.Add(tbWhrNodetmp);
						}
					}

					// 判定是否有發現不合法的參數傳入.
					if (!blCheck)
					{
						sMsg = "msg.param_not_expected";
						break;
					}

					// The where node is rebuilt from the same keys for the post-command select
					// below.
					tbWhrNode = new WhereNode(WhereNode.ENodeOperation.EO_And, lw.ToArray());

					// The entity's filled values become the SET part.
					var cmd = Command.SetupUpdateCmd(ebData, tbWhrNode);
					lResult.Add(cmd);

					// 是否有採用後續更新post class
					if (ldgUpdate_PostCommand.Any())
					{
						// 初始化整個火車.....
						tbWhrNode = new WhereNode(WhereNode.ENodeOperation.EO_And, lw.ToArray());

						// A separate instance is used to read the old rows, so ebData keeps only
						// the new values.
						sMsg = getEntity(i_sTbName, out var oNew);
						if (sMsg != null)
						{
							break;
						}

						EntityBase ebOld = oNew as EntityBase;
						ebOld.SetFullDirty();
						// This select runs now, while the update is only queued, so the delegates
						// see the values before the update.
						Command cmdOri = Command.SetupSelectCmd(ebOld, tbWhrNode);
						if (ai == null)
						{
							// One connection is created on first use and reused for later
							// elements.
							ai = ArsenalDBMgr.GetInst(cmdOri);
						}

						(ai.RunQueryList(t, cmdOri) as List<object>).ForEach(oInstOld =>
						{
							// 只要有其中一段決定要改, 後面就會被執行..........
							foreach (var upc in ldgUpdate_PostCommand)
							{
								if (upc != null)
								{
									// Each delegate gets the connection, an old row and the new
									// values, and may add commands.
									sMsg = upc(ai, oInstOld as EntityBase, ebData, out var cmdAddition);

									if (sMsg != null)
									{
										break;
									}
									// Extra commands come after the update they follow.
									lResult.AddRange(cmdAddition);
								}
							}
						});
					}

					// 控制切換.
					if (sMsg != null)
					{
						break;
					}
				}


			}

			o_sMsg = sMsg;

			return lResult;
		}

		// 解析要delete的 command list 需要用where來判定
		protected List<Command> getDelListCommand(CRequestMessage i_crmInput, object i_oAllItems, string i_sTbName, List<string> i_saDelKeys, out string o_sMsg)
		{
			// Builds, for each element, a manual-log insert followed by a delete whose WHERE is an
			// AND of equality on each key in i_saDelKeys. The values come from getWhereData, so
			// they are strings. An optional "backupentitytype" in the request sets
			// TableInfo.BackTable. The first failure stops the loop and returns the list so far.
			var blCheck = true;
			string sMsg = null;
			var lResult = new List<Command>();
			if (i_oAllItems is JArray)
			{
				foreach (JToken j in i_oAllItems as JArray)
				{
					// Unlike the update builder, the element must convert to a dictionary holding
					// "wheredata".
					var dtItem = j.ToObject<Dictionary<string, object>>();

					// 解析要加入的data data是一個entity的data.
					object oInst;
					sMsg = getEntity(i_sTbName, out oInst);
					Type t = oInst.GetType();
					if (sMsg != null)
					{
						sMsg = "msg.param_not_expected";
						break;
					}
					// 獲取where條件.
					Dictionary<string, object> dicWhrData;
					// Null values are dropped here, so a required key sent as null counts as
					// missing.
					sMsg = getWhereData(dtItem, out dicWhrData);
					if (sMsg != null)
					{
						break;
					}

					// 刪除動作必定爆資料 存log.
					sMsg = getManualLog(i_crmInput, dtItem, "deletesql", out var lcSaveLog);
					if (sMsg != null)
					{
						break;
					}
					// Always added: every delete is preceded by its log insert.
					lResult.Add(lcSaveLog);

					WhereNode t1 = null;
					var lw = new List<WhereNode>();
					if (i_saDelKeys != null)
					{
						// Every listed key must be present and non-blank; blCheck is never reset.
						foreach (string wd in i_saDelKeys)
						{
							// 沒有參數就失敗.
							if (!dicWhrData.ContainsKey(wd))
							{
								blCheck = false;
								break;
							}
							// 參數沒值就失敗.
							if (string.IsNullOrWhiteSpace(dicWhrData[wd].ToString()) || dicWhrData[wd] == null)
							{
								blCheck = false;
								break;
							}

							// Values are the string forms from getWhereData, e.g. dates as
							// received, not reformatted.
							var tbWhrNodetmp = new WhereNode(wd, WhereNode.EColumnOperation.EO_Equal, t, dicWhrData[wd]);
							lw.Add(tbWhrNodetmp);
						}
					}

					// 判定是否有發現不合法的參數傳入.
					if (!blCheck)
					{
						sMsg = "msg.param_not_expected";
						break;
					}

					t1 = new WhereNode(WhereNode.ENodeOperation.EO_And, lw.ToArray());

					// dicDBMeta travels to the delete through this TableInfo.
					TableInfo tb = GetMasterDBTableInfo(oInst.GetType());
					var backupentitytype = _fetchString(i_crmInput, "backupentitytype");
					if (!string.IsNullOrEmpty(backupentitytype))
					{
						// The name is resolved like table names, by name ending.
						tb.BackTable = _GetEntityType(backupentitytype);
					}
					// The TableInfo overload carries BackTable along with the target table.
					var cmd = Command.SetupDeleteCmd(tb, t1);
					lResult.Add(cmd);
				}
			}
			o_sMsg = sMsg;
			return lResult;
		}

		/// <summary>
		/// 取出需要製作log資料的dictionary
		/// </summary>
		/// <param name="i_crmInput">接收Siglr訊息.</param>
		/// <param name="i_dicItem">請求中的資料.</param>
		/// <param name="i_sAction_name">Action name.</param>
		/// <param name="o_cLog">記錄log所需的entity.</param>
		/// <param name="i_sMemberName">呼叫此方法的方法或屬性的名稱.</param>
		/// <param name="i_sSourcePath">呼叫此方法的.cs檔的完整路徑.</param>
		/// <param name="i_nCodeLine">呼叫此方法的行數.</param>
		public static string getManualLog(CRequestMessage i_crmInput, Dictionary<string, object> i_dicItem, string i_sAction_name, out Command o_cLog, [CallerMemberName] string i_sMemberName = "", [CallerFilePath] string i_sSourcePath = "", [CallerLineNumber] int i_nCodeLine = 0)
		{
			// Builds one tb_sys_manuallog insert whose remark is a JSON array of LogItem. A delete
			// records old values from "wheredata"; an update copies the client's "updatedif" list;
			// an insert records non-empty new values from "data". Null LogItem fields are left out
			// of the JSON. The Caller attributes fill in the calling file, line and member for the
			// exception on an unknown action.
			string sMsg = null;
			Command cmdLog = null;

			var llog = new List<LogItem>();

			if (i_dicItem == null)
			{
				sMsg = "msg.param_not_expected";
			}
			else
			{
				// Only the three action names below are accepted; the callers here pass them.
				switch (i_sAction_name)
				{
					case "deletesql":
						// Requires "wheredata" to be a JObject.
						var d = (i_dicItem["wheredata"] as JObject).ToObject<Dictionary<string, object>>();
						foreach (var p in d)
						{
							// wheredata的value type不一定是string, 會讀到iso-8601 string就會自動轉成DateTime格式.
							// 為了還原轉過後的字串格式, 需用toString來取值且用ToString轉換, 才不會將字串轉換為格式有誤的字串
							// ex: "2020/01/14 13:21:02" -> "2020-01-14T13:21:02.0000000+08:00" -> transfer false
							if (p.Value != null)
							{
								// ToString keeps the value's text form; the reason is in the
								// comment above.
								string sValue = p.Value.ToString();

								llog.Add(new LogItem() { olddata = sValue, columnname = p.Key });
							}
						}
						break;
					case "updatesql":
						if (i_dicItem.ContainsKey("updatedif"))
						{
							// Without "updatedif" the remark is an empty array "[]".
							llog = (i_dicItem["updatedif"] as JArray).ToObject<List<LogItem>>();
						}

						break;
					case "insertsql":
						foreach (var p in (i_dicItem["data"] as JObject).ToObject<Dictionary<string, object>>())
						{
							// Example: data {"a":"x","b":""} logs only "a".
							if (p.Value != null && p.Value.ToString().Length > 0)
							{
								llog.Add(new LogItem() { newdata = p.Value, columnname = p.Key });
							}
						}

						break;
					default:
						// Reaching this means a caller passed an action name outside the three
						// above.
						throw new NotImplementedException($"{i_sSourcePath}(line:{i_nCodeLine}) Caller:{i_sMemberName}");
				}

				// The program id and message come from the request and item through base-class
				// helpers.
				cmdLog = Command.SetupInsertCmd(new tb_sys_manuallog() { program_uid = GetRequestProgramID(i_crmInput), message = GetRequestMessage(i_dicItem), remark = JsonConvert.SerializeObject(llog, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }), action_name = i_sAction_name });
			}
			o_cLog = cmdLog;

			return sMsg;
		}

		/// <summary>
		/// Copies "wheredata" into a dictionary of string values, leaving out keys whose value is
		/// null. Missing item or wheredata returns msg.param_not_expected and a null dictionary.
		/// </summary>
		protected static string getWhereData(Dictionary<string, object> i_dicItem, out Dictionary<string, object> o_dicWhereData)
		{
			string sMsg = null;
			Dictionary<string, object> dicRe = null;
			if (i_dicItem == null)
			{
				sMsg = "msg.param_not_expected";
			}
			else
			{
				if (!i_dicItem.ContainsKey("wheredata"))
				{
					sMsg = "msg.param_not_expected";
				}
				else
				{
					var re = new Dictionary<string, object>();
					JObject jWhr = i_dicItem["wheredata"] as JObject; // where condition.
					// Requires "wheredata" to be a JObject.
					var d = jWhr.ToObject<Dictionary<string, object>>();
					foreach (var p in d)
					{
						// wheredata的value type不一定是string, 會讀到iso-8601 string就會自動轉成DateTime格式.
						// 為了還原轉過後的字串格式, 需用toString來取值且用ToString轉換, 才不會將字串轉換為格式有誤的字串
						// ex: "2020/01/14 13:21:02" -> "2020-01-14T13:21:02.0000000+08:00" -> transfer false
						if (p.Value != null)
						{
							// Stored as a string, whatever the original JSON type was.
							string sValue = p.Value.ToString();

							re.Add(p.Key, sValue);
						}
					}

					dicRe = re;
				}
			}
			o_dicWhereData = dicRe;

			return sMsg;
		}

		/// <summary>
		/// 取得SystemColumnInfo (StoreProcess col雖然沒啥用, 但也設定一下 - 其實是拿來還原成docker/localhost的開發狀態來綜合測試)
		/// </summary>
		/// <returns>They sys column info.</returns>
		public SystemColumnInfo GetDefaultSystemColumnInfo()
		{
			// Builds the audit values ArsenalDB applies to inserts and updates. A callback sets a
			// new uppercase GUID uid and the current time. The fixed dictionaries carry org, user
			// and a timestamp taken once here. The user comes from OriRequest's session, and a
			// failed lookup throws ArgumentException; without OriRequest a fixed fallback user and
			// org "001" are used. Each call repeats the session lookup.
			string sUpdUser;
			string sUpdGroup = null;
			SystemColumnInfo re = new SystemColumnInfo(
				(i_dicInsertData, i_dicUpdateData) =>
			{
				// Inserts get an uppercase GUID uid, replacing any uid already in the insert data.
				i_dicInsertData["uid"] = Guid.NewGuid().ToString().ToUpper(CultureInfo.CurrentCulture);
				// One DateTime.Now value covers create_date and update_date on inserts and
				// update_date on updates.
				i_dicInsertData["create_date"] = i_dicUpdateData["update_date"] = i_dicInsertData["update_date"] = DateTime.Now;
			});

			// 沒有參數就用3ce的
			if (OriRequest != null)
			{
				// Can hit the database when the token's cache entry is missing or stale.
				var sesErrResult = getSessionByToken(OriRequest.token, out var s);
				if (sesErrResult != null)
				{
					// Edit paths that build commands with these values fail by exception when the
					// session is invalid.
					throw new ArgumentException(sesErrResult);
				}

				sUpdUser = s.update_user_uid;
				sUpdGroup = s.update_org_uid;
			}
			else
			{
				// Used only when no request has been recorded on this instance.
				sUpdUser = "3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8";
				sUpdGroup = "001";
			}

			// Captured once, so every command built with this info carries the same time in
			// InsertData and UpdateData.
			var dtNow = DateTime.Now;

			// Both the create and update columns are filled on insert.
			re.InsertData = new Dictionary<string, object>()
			{
				["create_org_uid"] = sUpdGroup,
				["create_user_uid"] = sUpdUser,
				["create_date"] = dtNow,
				["update_org_uid"] = sUpdGroup,
				["update_user_uid"] = sUpdUser,
				["update_date"] = dtNow,
			};
			re.UpdateData = new Dictionary<string, object>()
			{
				["update_org_uid"] = sUpdGroup,
				["update_user_uid"] = sUpdUser,
				["update_date"] = dtNow,
			};
			return re;
		}

		private static tb_sys_session _getGuestSession(string i_sAccountName)
		{
			// SetFullDirty(null) on the searcher selects all columns; the account is the only
			// filter.
			var tbSearcher = new tb_sys_user() { account = i_sAccountName };
			tbSearcher.SetFullDirty(null);
			Command cmd = Command.SetupSelectCmd(tbSearcher);
			ArsenalInterface ai = ArsenalDBMgr.GetInst(cmd);
			tb_sys_user tbUser = ai.RunQuerySingleORM<tb_sys_user>(cmd);
			var dtNow = DateTime.Now;
			// The user's uid fills both create and update user, and role_name is the account name,
			// not a looked-up role.
			return new tb_sys_session() { create_org_uid = tbUser.create_org_uid, create_user_uid = tbUser.uid, update_org_uid = tbUser.update_org_uid, update_user_uid = tbUser.uid, update_date = dtNow, create_date = dtNow, role_name = i_sAccountName };
		}

		/// <summary>
		/// Returns the name of the user's active role when exactly one active user-to-role row
		/// joins an active role; zero or several give null, as does a null session.
		/// </summary>
		protected static string getSessionRoleName(tb_sys_session i_ssSession)
		{
			string sResult = null;
			if (i_ssSession != null)
			{
				QueryJsonElementCollection qje = new QueryJsonElementCollection();
				QueryJsonElement qjeRoleID = qje.GetInst();
				qjeRoleID.table = "EnterprizeV4.tb_sys_user2role";
				// Only assignments with status_flag 1 for this session's update user count.
				qjeRoleID.wherecols = new WhereNode(WhereNode.ENodeOperation.EO_And,
					new WhereNode(nameof(tb_sys_user2role.status_flag), WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_user2role), 1),
					new WhereNode(nameof(tb_sys_user2role.user_uid), WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_user2role), i_ssSession.update_user_uid));
				qje.Add(qjeRoleID);

				QueryJsonElement qjeRoleName = qje.GetInst();
				qjeRoleName.table = "EnterprizeV4.tb_sys_role";
				qjeRoleName.jointype = "LEFT JOIN";
				// Joins tb_sys_role.uid to tb_sys_user2role.role_uid.
				qjeRoleName.joincols = new Dictionary<string, string>() { { nameof(tb_sys_role.uid), nameof(tb_sys_user2role.role_uid) } };
				qjeRoleName.jointable = qjeRoleID;
				qjeRoleName.displaycols = new List<string>() { nameof(tb_sys_role.name) };
				qjeRoleName.wherecols = new WhereNode(nameof(tb_sys_role.status_flag), WhereNode.EColumnOperation.EO_Equal, typeof(tb_sys_role), 1);
				qje.Add(qjeRoleName);

				MakeSelectJoinByBlocks(qje, out var cmd);
				var rolename = ArsenalDBMgr.GetInst(cmd).RunQueryList<tb_sys_role>(cmd);
				// Both an empty result and several roles map to null.
				sResult = rolename.Count == 1 ? rolename[0].name : null;
			}

			return sResult;
		}

		/// <summary>
		/// 上傳檔案 - 未來可能會讓外部實體檔案目錄可設定
		/// </summary>
		/// <returns>Response message.</returns>
		/// <param name="i_crmInput">Request message.</param>
		[Auth(false)]
		public CResponseMessage Upload(CRequestMessage i_crmInput)
		{
			// FileUploadHelper does the work; on success "data" holds the files it reports.
			var fileHelper = new FileUploadHelper(GetFileUploadInfo(), i_crmInput);
			var re = fileHelper.UploadFile(i_crmInput, out var lmi_files);
			CResponseMessage crmR;
			if (re != null)
			{
				crmR = new CErrorResponseMessage(re, i_crmInput);
			}
			else
			{
				crmR = new CSuccessResponseMessage(null, i_crmInput);
				// On error the response carries only the message key, without file data.
				crmR.param["data"] = lmi_files;
			}

			return crmR;
		}

		/// <summary>
		/// 依照session uid 產生對應的上傳檔案目錄
		/// 未來如果是整合流程, 此處會獲得 process name.
		/// </summary>
		/// <returns>The user assets folder path.</returns>
		/// <param name="i_sfolderpath">子目錄名稱.</param>
		protected static string generateUploadFolderPath(string i_sfolderpath = null)
		{
			// With a subfolder the path is RootPath/<EP_FILE>/<subfolder>, e.g. "files"; without
			// one it is the EP_FILETMP folder. The folder is created if missing.
			string sFullPath;
			if (i_sfolderpath != null)
			{
				sFullPath = Path.Combine(RootPath, SystemSettingHelper.FileFolder(SystemSettingHelper.EPath.EP_FILE), i_sfolderpath);
			}
			else
			{
				sFullPath = Path.Combine(RootPath, SystemSettingHelper.FileFolder(SystemSettingHelper.EPath.EP_FILETMP));
			}
			// 預留可能會有不同的規則出現, 所以分成兩段.

			if (!Directory.Exists(sFullPath))
			{
				Directory.CreateDirectory(sFullPath);
			}

			return sFullPath;
		}

		/// <summary>
		/// Gives "&lt;update_user_uid&gt;_&lt;yyyyMMddHHmmssfff&gt;" and needs
		/// customparam["sessionuser"] to be a tb_sys_session. A null request gives the message key
		/// itself as a plain string.
		/// </summary>
		protected static string generateUploadFolderName(CRequestMessage i_crmInput)
		{
			if (i_crmInput != null)
				return string.Format(CultureInfo.CurrentCulture, "{0}_{1}", (i_crmInput.customparam["sessionuser"] as tb_sys_session).update_user_uid, DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.CurrentCulture));
			return "msg.param_not_expected";
		}

		/// <summary>
		/// Import a Data.
		/// </summary>
		/// <returns>ResponseMessage.</returns>
		/// <param name="i_crmInput">CRequestMessage.</param>
		public virtual CResponseMessage Import(CRequestMessage i_crmInput)
		{
			// The null request type goes to getCommonParameter unchanged; without
			// dgImportCommandGenerator the result is msg.not_implement.
			return commonEditor(i_crmInput, null, dgImportCommandGenerator);
		}

		// 用來做delegate定義
		protected delegate string DG_EditPostCommand(ArsenalInterface ai, EntityBase i_oOldInst, EntityBase i_oNewInst, out List<Command> o_lcAddition);

		/// <summary>
		/// The instance is passed by ref; a non-null message rejects the create.
		/// </summary>
		protected delegate string DG_ModifyCreateInstance(CRequestMessage i_crm, ref object io_oInst);

		/// <summary>
		/// Set by subclasses that support Import; commonEditor reports msg.not_implement when it is
		/// null.
		/// </summary>
		protected DG_GenerateEditCommand dgImportCommandGenerator { get; set; }

		/// <summary>
		/// When given to simpleQuery, it replaces the default dataset read and must run the command
		/// itself.
		/// </summary>
		public delegate string DG_PostHandleReadData(CRequestMessage i_crmInput, ArsenalInterface i_aiArsenal, Command i_cCmd, JArray i_jaData, tb_sys_session i_sSessionUser, out object o_oResult);

		/// <summary>
		/// Export fails with msg.no_export_delegate until a subclass sets this.
		/// </summary>
		protected DG_ExportFile dgGetExportPath { get; set; }

		/// <summary>
		/// Gets the qry_master array and session, and returns the path of the file it created.
		/// </summary>
		public delegate string DG_ExportFile(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out string o_sFilePath, List<string> i_saQryContainKeys);

		/// <summary>
		/// 匯出資料表預設是用qry_master來產資料集.
		/// </summary>
		/// <returns>The export.</returns>
		/// <param name="i_crmInput">I CRM input.</param>
		public virtual CResponseMessage Export(CRequestMessage i_crmInput)
		{
			// Has the delegate write a file from qry_master, then registers it through
			// FileUploadHelper.UploadLocalFile. Success returns a one-element list of
			// tb_sys_uploadlog under "data". Either outcome is logged with the token and
			// sessionuser removed.
			CResponseMessage cResult = null;

			string errStr;

			if (dgGetExportPath == null)
			{
				// 沒有匯出的delegate
				errStr = "msg.no_export_delegate";
			}
			else
			{
				// Passes false as the last argument, where commonEditor and simpleQuery pass true.
				errStr = getCommonParameter(i_crmInput, "qry_master", out var ja, out var session, false);
				if (errStr == null)
				{
					// EditMustConditionKeys is passed along for the delegate's own use.
					errStr = dgGetExportPath(i_crmInput, ja, session, out var expFilePath, EditMustConditionKeys);

					if (errStr == null)
					{
						// 已經有檔案存在, 就系統上傳機制來處理.
						if (expFilePath == null)
						{
							// A delegate that returns no message but no path still counts as a
							// failure.
							errStr = "msg.no_exportfile_created";
						}
						else
						{
							var s = new FileUploadHelper(GetFileUploadInfo(), i_crmInput);
							// Registering the file creates the upload-log record returned to the
							// client.
							errStr = s.UploadLocalFile(expFilePath, out var tb);
							if (errStr == null)
							{
								cResult = new CSuccessResponseMessage(null, i_crmInput);
								cResult.param.Add("data", new List<tb_sys_uploadlog>() { tb });
							}
						}
					}
				}
			}

			if (!String.IsNullOrEmpty(errStr))
			{
				cResult = new CErrorResponseMessage(errStr, i_crmInput);
				// Errors are logged at Error level and successes at Info.
				Logger.Error(serializeRequestForLog(i_crmInput));
				Logger.Error(JsonConvert.SerializeObject(cResult));
			}
			else
			{
				Logger.Info(serializeRequestForLog(i_crmInput));
				Logger.Info(JsonConvert.SerializeObject(cResult));
			}

			return cResult;
		}

		/// <summary>
		/// Gets the request array and session and returns the commands to run; an empty list is
		/// treated as an error.
		/// </summary>
		public delegate string DG_GenerateEditCommand(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out List<Command> o_lcCmds, List<string> i_saQryContainKeys);

		/// <summary>
		/// 傳統流程產生cmm delegate
		/// </summary>
		protected virtual CResponseMessage commonEditor(CRequestMessage i_crmInput, string i_sRequestType, DG_GenerateEditCommand i_dgEdit)
		{
			// Reads the request array and session, has the delegate build commands, and runs them
			// all on the first command's connection without a manual transaction. Success reports
			// "affectcount". add_master and cpy_master also return the uid of every command whose
			// EditData is set, in list order. Failures carry the first failing command's code and
			// message.
			CResponseMessage cResult = null;

			string errStr;
			string errDescription = null;

			// 傳統方式
			if (i_dgEdit == null)
			{
				errStr = "msg.not_implement";
			}
			else
			{
				// The request type picks which param array is read.
				errStr = getCommonParameter(i_crmInput, i_sRequestType, out var ja, out var session, true);
				if (errStr == null)
				{
					// Edits need a session even when getCommonParameter returns no message.
					if (session == null)
					{
						errStr = "msg.session_not_exist";
					}
					else
					{
						// EditMustConditionKeys is passed along for the delegate's own use.
						errStr = i_dgEdit(i_crmInput, ja, session, out var lcCmds, EditMustConditionKeys);

						if (errStr == null)
						{
							// 當Command為空
							if (lcCmds.Count == 0)
							{
								// An empty command list is reported as msg.no_process_command.
								errStr = "msg.no_process_command";
							}
							else
							{
								// 用客戶端請求進行資料操作.
								int iDeliverResult = ArsenalDBMgr.GetInst(lcCmds[0], GetDefaultSystemColumnInfo()).RunEditCmds(lcCmds);

								// The first failing command in list order supplies the code.
								errStr = GetLastErrorCode(lcCmds);

								if (errStr != null)
								{
									errDescription = GetLastErrorMessage(lcCmds);
								}
								else
								{
									cResult = new CSuccessResponseMessage(null, i_crmInput);

									// The value is whatever RunEditCmds returns for the whole
									// list.
									cResult.param.Add("affectcount", iDeliverResult);

									// add master, 用完整回應內容查詢
									if (i_sRequestType == "add_master" || i_sRequestType == "cpy_master")
									{
										var lsUid = new List<object>();
										lcCmds.ForEach(f =>
										{
											if (f.EditData != null)
											{
												// The uids are read after execution, so those filled
												// in by the audit callback are included.
												lsUid.Add(f.EditData.GetValue("uid"));
											}
										});

										cResult.param.Add("uid", lsUid);
									}
								}
							}
						}
					}
				}
			}

			if (!String.IsNullOrEmpty(errStr))
			{
				cResult = new CErrorResponseMessage(errStr, i_crmInput);
				// Null unless a database command failed.
				cResult.param["error_description"] = errDescription;
				Logger.Error(serializeRequestForLog(i_crmInput));
				Logger.Error(JsonConvert.SerializeObject(cResult));
			}
			else
			{
				Logger.Info(serializeRequestForLog(i_crmInput));
				Logger.Info(JsonConvert.SerializeObject(cResult));
			}

			return cResult;
		}

		/// <summary>
		/// 簡易讀取流程delegate
		/// </summary>
		public delegate string DG_GenerateReadCommand(CRequestMessage i_crmInput, JArray i_jaData, tb_sys_session i_sSessionUser, out Command o_cCmd);


		/// <summary>
		/// A read over "qry_master".
		/// </summary>
		protected virtual CResponseMessage simpleRead(CRequestMessage i_crmInput, DG_GenerateReadCommand i_dgSimpleRead, DG_PostHandleReadData i_dgPostReadData = null)
		{
			return simpleQuery(i_crmInput, "qry_master", i_dgSimpleRead, i_dgPostReadData);
		}

		/// <summary>
		/// Has the delegate build one select, then either hands it to the post-read delegate or
		/// runs it and wraps the dataset in QueryResponse. The result goes under "data". Successes
		/// are logged at Debug level, errors at Error.
		/// </summary>
		protected virtual CResponseMessage simpleQuery(CRequestMessage i_crmInput, string i_sRequestType, DG_GenerateReadCommand i_dgSimpleRead, DG_PostHandleReadData i_dgPostReadData = null)
		{
			string errStr;
			CResponseMessage cResult = null;

			if (i_dgSimpleRead == null)
			{
				errStr = "msg.not_implement";
			}
			else
			{
				errStr = getCommonParameter(i_crmInput, i_sRequestType, out var ja, out var s, true);
				if (errStr == null)
				{
					// 可實作繼承類別改變查詢流程.
					errStr = i_dgSimpleRead(i_crmInput, ja, s, out var cmdS);

					if (errStr == null)
					{
						object oData = null;
						var blReadOK = true;
						// The connection comes from the command the delegate built.
						var ai = ArsenalDBMgr.GetInst(cmdS);
						if (i_dgPostReadData != null)
						{
							// A non-null message from the post-read delegate fails the read.
							errStr = i_dgPostReadData(i_crmInput, ai, cmdS, ja, s, out oData);
							blReadOK = errStr == null;
						}
						else
						{
							// Runs without a manual transaction.
							var dbrs = ai.RunQueryDataSet(cmdS);
							if (!cmdS.IsSuccess)
							{
								errStr = cmdS.LastErrorCode;
								blReadOK = false;
							}
							else
							{
								// The second argument is null, as in lockOneTableOneRow.
								oData = new QueryResponse(dbrs, null);
							}
						}

						if (blReadOK)
						{
							cResult = new CSuccessResponseMessage(null, i_crmInput);
							cResult.param.Add("data", oData);
						}
					}
				}
			}

			if (!String.IsNullOrEmpty(errStr))
			{
				cResult = new CErrorResponseMessage(errStr, i_crmInput);
				Logger.Error(serializeRequestForLog(i_crmInput));
				Logger.Error(JsonConvert.SerializeObject(cResult));
			}
			else
			{
				// Successful reads are logged at Debug level, unlike edits and exports at Info.
				Logger.Debug(serializeRequestForLog(i_crmInput));
				Logger.Debug(JsonConvert.SerializeObject(cResult));
			}

			return cResult;
		}

		// 記錄請求內容時不寫出token與session資料.
		private static string serializeRequestForLog(CRequestMessage i_crmInput)
		{
			// A null request is written as "null".
			if (i_crmInput == null)
			{
				return JsonConvert.SerializeObject(i_crmInput);
			}

			// FromObject builds a new JObject, so removing keys does not change the request
			// itself.
			var jo = JObject.FromObject(i_crmInput);
			// Drops the token from the logged copy.
			jo.Remove("token");
			(jo["customparam"] as JObject)?.Remove("sessionuser");
			// Written on one line with no indentation.
			return jo.ToString(Formatting.None);
		}
	}
}

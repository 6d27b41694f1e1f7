/*
 * Keeps a local SQLite store of cases in step with a remote service, and builds the app's case
 * list, search results, calendar marks, language texts and push-notification subscriptions from
 * that store. Each instance takes one connection from the platform ISQLiteDb service. Every remote
 * call is a form-encoded POST to an endpoint name appended to _sBaseUrl, and replies are read by
 * taking the text between <tag> and </tag> markers. Several methods pass data through instance
 * fields instead of return values: getCaseParams fills _params4Request for the push and document
 * calls, GetJsonDataFromDB fills _jsonData, setJsonString fills _jsonCase for
 * getCaseSectionValues, and the list builders refill the public lists. Most failures are caught,
 * sent to the server through insert2MobiErr and turned into return codes such as -1, -2, 0 or an
 * empty string.
 */
using System;
using System.Net.Http;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin;
using Xamarin.Forms;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Plugin.FirebasePushNotification;
using Plugin.DeviceInfo;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using PCLStorage;

using PelroLin;
using static PelroLin.cConstants;

namespace PelroLin
{
	public partial class cUtils
	{
		SQLiteAsyncConnection _dbConnection;
		/// <summary>
		/// Filled by getCaseParams for one ccn and then read by pushInsertCase, pushInsertCase_V2,
		/// downloadDocLen and downloadDoc, so getCaseParams must run for the wanted case before
		/// those calls; every later getCaseParams call overwrites it for all users of this
		/// instance.
		/// </summary>
		public requestData _params4Request;
		/// <summary>
		/// Set only by getSectionJsonFromDB when it reads the json column (bTakeOldData true): true
		/// when that column was null or empty. isOldJsonEmpty hands it back, so it reflects the
		/// last such read.
		/// </summary>
		bool _bLastOldJsonIsEmpty;
		/// <summary>
		/// Parsed case JSON stored by setJsonString; getCaseSectionValues reads it and returns an
		/// empty list while it is still null.
		/// </summary>
		JObject _jsonCase;
		HttpClient _client;

		string _sBaseUrl = _sApiUrl;
		/// <summary>
		/// Work lists for the update flow: getCaseList4Update or getCaseList4UpdateFromFilter
		/// refill _lstCasesToUpdate, and getList4Filter splits it into _lstCasesToFilter and
		/// _lstCasesToUpdateFiltered.
		/// </summary>
		public List<requestData> _lstCasesToUpdate = new List<requestData>();
		public List<requestData> _lstCasesToFilter = new List<requestData>();
		public List<requestData> _lstCasesToUpdateFiltered = new List<requestData>();
		/// <summary>
		/// Rows for the case list screen; getCasesListFromDB, the search methods and
		/// getWaccCasesFromDBToList clear and refill it, and their return value is its count.
		/// </summary>
		public List<strucCasesOverwiev> _lCasesToShow = new List<strucCasesOverwiev>();
		/// <summary>
		/// Pairs of ccn (Title) and the chosen second-line column (Value) from SecLine, loaded by
		/// updateSecLineFromDB and searched by ccn when a case has no user description.
		/// </summary>
		public List<gridSimpleDataRow> _l2ndLineCaseDesc = new List<gridSimpleDataRow>();
		public List<string> _lstCcn = new List<string>();


		/// <summary>
		/// Holds json_new and last_updated_date of the case last read by GetJsonDataFromDB; callers
		/// read it right after that call because the next call replaces it.
		/// </summary>
		structJsonData _jsonData = new structJsonData();

		public cUtils()
		{
			// Every database method of the instance goes through this single connection.
			_dbConnection = DependencyService.Get<ISQLiteDb>().GetConnection();
		}

//--- push ------------------------------------------
		public async Task<int> pushUpdateToken(string sOldToken, string sNewToken)
		{
			// Sends the old and new token to oPushUpdateToken. On HTTP 200 the integer inside
			// <rowcount> is taken as the result; only when it parses is the new token kept under
			// the "PushToken" property and a "token update" statistic sent, timed from this
			// moment. A non-200 reply or any exception is logged and gives -1.
			DateTime updateDateTimeStartLocal = DateTime.Now;

			var url = string.Format("{0}oPushUpdateToken", _sBaseUrl);
			int nRet;
			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"p_old_token", sOldToken},
					{"p_new_token", sNewToken}
				};
				var content = new FormUrlEncodedContent(values);
				// Adds a custom header named "Application"; the Content-Type set by
				// FormUrlEncodedContent stays form-urlencoded. The same pattern is used for every
				// POST in the class.
				content.Headers.Add("Application", "json");

				try
				{
					// The timeout is set per client, and each call creates and disposes its own
					// HttpClient, so settings never carry over between calls.
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						try
						{
							// TryParse assigns nRet in both outcomes, so a reply without a numeric
							// rowcount returns 0 and the token is not saved; a number, even 0,
							// saves it.
							if (int.TryParse(ExtractStringBetweenTags(sRes, "rowcount"), out nRet))
							{
								Xamarin.Forms.Application.Current.Properties["PushToken"] = sNewToken;
								await Xamarin.Forms.Application.Current.SavePropertiesAsync();

								string by = "production";
								await sendUpdateStatistic("token update", string.Format("({0}) {1} -> {2}", by, sOldToken, sNewToken), updateDateTimeStartLocal);
							}
						}
						catch (Exception)
						{
							// A failure while saving properties or sending the statistic also
							// lands here, so -1 can come back even though the server accepted the
							// new token.
							return -1;
						}

					}
					else
					{
						await insert2MobiErr("cUtils.pushUpdateToken http", string.Format("response.StatusCode = {0}", response.StatusCode.ToString()), string.Format("old_token: {0} new_token: {1}", sOldToken, sNewToken));
						return -1;
					}
				}
				catch (Exception e)
				{
					// The inner exception text is added because HttpClient failures often carry
					// the useful detail there; a missing or empty inner message becomes "".
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushUpdateToken", string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg), string.Format("old_token: {0} new_token: {1}", sOldToken, sNewToken));

					return -1;
				}
			}
			return nRet;
		}

		public async Task<int> pushCountCases()
		{
			// Counts subscriptions not flagged for removal; rows with toDelete set are still
			// waiting for pushUnsubscribeProblems. A query failure is logged and counted as 0.
			string sSQL = "select count(Id) from pushNote pn WHERE pn.toDelete = 0";
			int nRet = 0;
			try
			{
				nRet = await _dbConnection.ExecuteScalarAsync<int>(sSQL);
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.pushCountCases", string.Format("sql: {0}", sSQL), string.Format("{0}", e.Message));
				nRet = 0;
			}

			return nRet;
		}


		public string pushGetTitle42ndLine()
		{
			// as2nd and asTitle are parallel arrays: the position of _alternativeTxtInCasesList in
			// as2nd picks the label, which goes through translateString and then
			// translate2Cyrillyc. For example "SUDIJA" sits at index 4 and yields "Sudija" before
			// translation. The empty value maps to index 0 and an empty label, while a value not
			// in as2nd gives -1 and the array index throws.
			string[] as2nd = { "", "CTP_NAME", "BEGIN_DATE", "SUD", "SUDIJA", "TUŽITELJ", "TUŽENI" };
			string[] asTitle = { "", "Vrsta predmeta", "Datum početka", "Sud", "Sudija", "Tužioc", "Tuženi" };
			int nIdx = Array.FindIndex(as2nd, obj => obj.Equals(_alternativeTxtInCasesList));
			return translate2Cyrillyc(translateString(asTitle[nIdx]));
		}

		public async Task<int> pushUpdateServerPushTableProblems()
		{
			// Resends every subscription with toUpdate set, using the stored json_new and
			// last_updated_date of that case. pushUpdateCase_V2 clears the flag only after a
			// positive rowcount, so rows whose send failed stay selected for the next run.
			// Exceptions are logged and the result is always 0.
			string sSQL = "select ccn, case_id, phase_id from pushNote pn WHERE pn.toUpdate != 0";
			try
			{
				var listRes = await _dbConnection.QueryAsync<CcnCasePhase>(sSQL);
				foreach (CcnCasePhase listRow in listRes)
				{
					var s2NdLineTitle = pushGetTitle42ndLine();
					var s2ndLineDesc = await getCaseSecLineFromDB(listRow.ccn, _alternativeTxtInCasesList);
					if (!string.IsNullOrEmpty(s2ndLineDesc))
					{
						// The label is added here only for a non-empty description; because the
						// result then contains ':', pushUpdateCase_V2 does not add the label a
						// second time.
						s2ndLineDesc = translate2Cyrillyc(string.Format("{0}: {1}", s2NdLineTitle, s2ndLineDesc));
					}

					// GetJsonDataFromDB replaces _jsonData, so its fields are passed on the very
					// next line, before another case is loaded.
					await GetJsonDataFromDB(listRow.ccn);
					pushUpdateCase_V2(listRow.case_id, listRow.phase_id, listRow.ccn, s2ndLineDesc, _jsonData.json_new, _jsonData.last_updated_date);
				}
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.pushUpdateServerPushTableProblems", "", string.Format("Exception: {0}", e.Message));
			}
			return 0;
		}


		public async Task<int> pushUnsubscribeProblems()
		{
			// Selects subscriptions whose case/phase pair no longer exists in Cases, plus those
			// flagged toDelete; UNION drops duplicate rows. Each one goes to pushUnsubscribeCase
			// with explicit ids, so no Cases lookup is needed for cases that are already gone. The
			// result is always 0.
			string sSQL = "select ccn, case_id, phase_id from pushNote pn WHERE NOT EXISTS (SELECT id FROM Cases c  WHERE c.case_id = pn.case_id and c.phase_id = pn.phase_id) ";
			sSQL += "union select ccn, case_id, phase_id from pushNote pn WHERE pn.toDelete != 0";
			try
			{
				var listRes = await _dbConnection.QueryAsync<CcnCasePhase>(sSQL);
				foreach (CcnCasePhase listRow in listRes)
				{
					pushUnsubscribeCase(listRow.ccn, listRow.case_id, listRow.phase_id);
				}
			}
			catch (Exception e)
			{
				// An error whose message contains "no such table" is swallowed without a log
				// entry; any other error is logged.
				if ( !e.Message.Contains("no such table" ) )
				{
					await insert2MobiErr("cUtils.pushUnsubscribeProblems", "", string.Format("Exception: {0}", e.Message));
				}
			}

			return 0;
		}

		public async Task<int> pushInsertCase(string sCcn)
		{
			// getCaseParams must run first: case_id, phase_id, prt_id and username in the form
			// below all come from _params4Request.
			await getCaseParams(sCcn);

			// Token choice, in order: "test" on an emulator, then the saved "PushToken" property,
			// then the current Firebase token. With none available the method returns -2 before
			// any request is made.
			string sToken = "";
			if (DependencyService.Get<IEmulator>().IsEmulator())
			{
				sToken = "test";
			}
			else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
			{
				sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
			}
			else
			{
				sToken = CrossFirebasePushNotification.Current.Token;
				if (string.IsNullOrEmpty(sToken))
				{
					return -2;
				}
			}

			var url = string.Format("{0}oPushInsertCase", _sBaseUrl);
			int nRet = -1;
			int nMobileOSType = 0;
			// The server receives 0 for iOS and 1 for Android; any other platform keeps the
			// initial 0.
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					nMobileOSType = 0;
					break;
				case Device.Android:
					nMobileOSType = 1;
					break;
			}

			string s2NdLineTitle = pushGetTitle42ndLine();
			string s2ndLineDesc = await getCaseSecLineFromDB(sCcn, _alternativeTxtInCasesList);
			if (!string.IsNullOrEmpty(s2ndLineDesc))
			{
				// The description is sent as "label: value" without Cyrillic transliteration;
				// pushInsertCase_V2 sends the transliterated value without a label.
				s2ndLineDesc = string.Format("{0}: {1}", s2NdLineTitle, s2ndLineDesc);
			}

			await GetJsonDataFromDB(sCcn);
			string sLastJson = _jsonData.json_new;
			string sLastJsonDate = _jsonData.last_updated_date;
			using (var client = new HttpClient())
			{
				// The language id "C" is sent as "Sc"; every other id is sent unchanged.
				var sLanguage = _selectedLangId.Equals("C") ? "Sc" : _selectedLangId;
				// p_wacc_party trims leading and trailing single quotes from prt_id, which wacc2DB
				// wraps in quotes, so "'12'" is sent as 12.
				var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", _params4Request.case_id.ToString()},
					{"p_cph_id", _params4Request.phase_id.ToString()},
					{"p_device_token", sToken},
					{"p_mobile_os", nMobileOSType.ToString()},
					{"p_mobile_os_ver",  CrossDeviceInfo.Current.Version },
					{"p_app_ver", _versionNo},
					{"p_ccn", sCcn},
					{"p_ccn_desc", s2ndLineDesc},
					{"p_wacc_party", _params4Request.prt_id.Trim(new Char[] { '\'' })},
					{"p_username", _params4Request.username},
					{"p_last_json", sLastJson},
					{"p_last_json_date", sLastJsonDate},
					{"p_language", sLanguage}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						try
						{
							// A positive rowcount means the server registered the subscription,
							// and a local PushNote row is then added with toDelete 0; nRet becomes
							// the inserted row count, 1. A failed local insert gives 0, and a
							// rowcount of 0 or less is returned as it is.
							int.TryParse(ExtractStringBetweenTags(sRes, "rowcount"), out nRet);
							if (nRet > 0)
							{
								try
								{
									string sSql = "insert into PushNote (case_id, phase_id, ccn, toDelete) values (?, ?, ?, 0)";
									nRet = await _dbConnection.ExecuteAsync(sSql, _params4Request.case_id, _params4Request.phase_id, sCcn);
								}
								catch (Exception e)
								{
									await insert2MobiErr("cUtils.pushInsertCase insert local", string.Format("ccn: {0}", sCcn), string.Format("Exception: {0}", e.Message));
									nRet = 0;
								}
							}
						}
						catch (Exception)
						{
							return -1;
						}
					}
					else
					{
						await insert2MobiErr("cUtils.pushInsertCase http", string.Format("params: caseId={0} phaseId={1}", _params4Request.case_id, _params4Request.phase_id), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return -1;
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushInsertCase", string.Format("params: caseId ={0}, phaseId = {1}", _params4Request.case_id, _params4Request.phase_id), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return -1;
				}
			}
			return nRet;
		}

		public async Task<int> pushInsertCase_V2(string sCcn)
		{
			// Same flow and return codes as pushInsertCase, but posting to oPushInsertCase_V2,
			// adding the install id and sending the second line as a transliterated bare value.
			await getCaseParams(sCcn);

			string sToken = "";
			if (DependencyService.Get<IEmulator>().IsEmulator())
			{
				sToken = "test";
			}
			else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
			{
				sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
			}
			else
			{
				sToken = CrossFirebasePushNotification.Current.Token;
				if (string.IsNullOrEmpty(sToken))
				{
					return -2;
				}
			}

			var url = string.Format("{0}oPushInsertCase_V2", _sBaseUrl);
			int nRet = -1;
			int nMobileOSType = 0;
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					nMobileOSType = 0;
					break;
				case Device.Android:
					nMobileOSType = 1;
					break;
			}

			string s2ndLineDesc = await getCaseSecLineFromDB(sCcn, _alternativeTxtInCasesList);
			// No label is added here, so the server receives only the value for the chosen
			// second-line field.
			s2ndLineDesc = translate2Cyrillyc(s2ndLineDesc);

			await GetJsonDataFromDB(sCcn);
			string sLastJson = _jsonData.json_new;
			string sLastJsonDate = _jsonData.last_updated_date;
			// The install id comes from the SystemVar row "installID"; when that row is missing an
			// empty string is sent.
			var sInstallId = await getSystemVariable( "installID", "");

			using (var client = new HttpClient())
			{

				var sLanguage = _selectedLangId.Equals("C") ? "Sc" : _selectedLangId; ;

				var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", _params4Request.case_id.ToString()},
					{"p_cph_id", _params4Request.phase_id.ToString()},
					{"p_device_token", sToken},
					{"p_mobile_os", nMobileOSType.ToString()},
					{"p_mobile_os_ver",  CrossDeviceInfo.Current.Version },
					{"p_app_ver", _versionNo},
					{"p_ccn", sCcn},
					{"p_ccn_desc", s2ndLineDesc},
					{"p_wacc_party", _params4Request.prt_id.Trim(new Char[] { '\'' })},
					{"p_username", _params4Request.username},
					{"p_last_json", sLastJson},
					{"p_last_json_date", sLastJsonDate},
					{"p_install_id", sInstallId},
					{"p_language", sLanguage}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						try
						{
							int.TryParse(ExtractStringBetweenTags(sRes, "rowcount"), out nRet);
							if (nRet > 0)
							{
								try
								{
									string sSql = "insert into PushNote (case_id, phase_id, ccn, toDelete) values (?, ?, ?, 0)";
									nRet = await _dbConnection.ExecuteAsync(sSql, _params4Request.case_id, _params4Request.phase_id, sCcn);
								}
								catch (Exception e)
								{
									await insert2MobiErr("cUtils.pushInsertCase_V2 insert local", string.Format("ccn: {0}", sCcn), string.Format("Exception: {0}", e.Message));
									nRet = 0;
								}
							}
						}
						catch (Exception)
						{
							return -1;
						}
					}
					else
					{
						await insert2MobiErr("cUtils.pushInsertCase_V2 http", string.Format("params: caseId={0} phaseId={1}", _params4Request.case_id, _params4Request.phase_id), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return -1;
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushInsertCase_V2", string.Format("params: caseId ={0}, phaseId = {1}", _params4Request.case_id, _params4Request.phase_id), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return -1;
				}
			}
			return nRet;
		}

		public async Task<int> pushUpdateDBUpdatedFlag(string sCcn, bool bToUpdate)
		{
			int nRet = 0;
			// Sets toUpdate to 1 or 0 on every PushNote row with this ccn. updateDBFromJson sets
			// it before a send, and the update methods clear it after a positive rowcount. Callers
			// shown here ignore the returned value.
			string sql = "update pushNote set toUpdate = ? where ccn = ? ";
			try
			{
				nRet = await _dbConnection.ExecuteScalarAsync<int>(sql, bToUpdate ? 1 : 0, sCcn);
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.pushUnsubscribeCase update pushNote set toDelete = true local", string.Format("ccn: {0}", sCcn), string.Format("Exception: {0}", e.Message));
				nRet = 0;
			}

			return nRet;
		}

		public async Task<int> pushIsCaseInPushTable(int nCaseId, int nPhaseId)
		{
			string sql = "";
			int nRet = 0;
			try
			{
				// Number of subscription rows for a case/phase pair; a query error is logged and
				// treated as 0. The integer ids are written straight into the SQL text.
				sql = string.Format("select count (id) from PushNote where case_id = {0} and phase_id = {1} ", nCaseId, nPhaseId);
				nRet = await _dbConnection.ExecuteScalarAsync<int>(sql);
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.pushIsCaseInPushTable", string.Format("case_id = {0} and phase_id = {1}", nCaseId, nPhaseId), string.Format("{0}", e.Message));
				nRet = 0;
			}

			return nRet;
		}

		public async Task<int> pushIsCaseInPushTable(string sCcn)
		{
			string sql = "";
			int nRet = 0;
			try
			{
				// Same count keyed by ccn; deleteWacFromDB and updateDBFromJson use a result above
				// 0 as "subscribed".
				sql = "select count (id) from PushNote where ccn = ? ";
				nRet = await _dbConnection.ExecuteScalarAsync<int>(sql, sCcn);
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.pushIsCaseInPushTable", string.Format("ccn: {0}", sCcn), string.Format("{0}", e.Message));
				nRet = 0;
			}

			return nRet;
		}

		public async Task<int> pushUpdateCase(int nCaseId, int nPhaseId, string sCcn, string sCcn2ndLine, string sJson, string sJsonDate)
		{
			// Unlike the insert methods there is no Firebase fallback: without the emulator and
			// without a saved "PushToken" the result is -2 and nothing is posted.
			string sToken = "";
			if (DependencyService.Get<IEmulator>().IsEmulator())
			{
				sToken = "test";
			}
			else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
			{
				sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
			}
			else
			{
				return -2;
			}

			var url = string.Format("{0}oPushUpdateCase", _sBaseUrl);
			int nRet = -1;

			// The label is added only to a non-empty description that has no ':'. With "SUD"
			// selected, "X" becomes "Sud: X" before transliteration, while an already labelled
			// text, or any value that itself contains ':', passes unchanged.
			if (!string.IsNullOrEmpty(sCcn2ndLine) && sCcn2ndLine.IndexOf(':') == -1)
			{
				string s2NdLineTitle = pushGetTitle42ndLine();
				sCcn2ndLine = translate2Cyrillyc(string.Format("{0}: {1}", s2NdLineTitle, sCcn2ndLine));
			}


			using (var client = new HttpClient())
			{
				var sLanguage = _selectedLangId.Equals("C") ? "Sc" : _selectedLangId;

				var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", nCaseId.ToString()},
					{"p_cph_id", nPhaseId.ToString()},
					{"p_device_token", sToken},
					{"p_new_json", sJson},
					{"p_new_json_date", sJsonDate},
					{"p_ccn", sCcn},
					{"p_ccn_2nd_line", sCcn2ndLine},
					{"p_language", sLanguage}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						try
						{
							int.TryParse(ExtractStringBetweenTags(sRes, "rowcount"), out nRet);
							if (nRet > 0)
							{
								// A positive rowcount clears the local toUpdate flag so
								// pushUpdateServerPushTableProblems stops resending this case; any
								// other result leaves the flag as it was.
								await pushUpdateDBUpdatedFlag(sCcn, false);
							}
						}
						catch (Exception)
						{
							return -1;
						}
					}
					else
					{
						await insert2MobiErr("cUtils.pushUpdateCase http", string.Format("params: caseId={0} phaseId={1}", nCaseId, nPhaseId), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return -1;
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushUpdateCase", string.Format("params: caseId ={0}, phaseId = {1}", nCaseId, nPhaseId), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return -1;
				}
			}

			return nRet;
		}

		public async Task<int> pushUpdateCase_V2(int nCaseId, int nPhaseId, string sCcn, string sCcn2ndLine, string sJson, string sJsonDate)
		{
			// Same as pushUpdateCase, posting to oPushUpdateCase_V2 and adding the install id read
			// from SystemVar "installID" inside the using block.
			string sToken = "";
			if (DependencyService.Get<IEmulator>().IsEmulator())
			{
				sToken = "test";
			}
			else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
			{
				sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
			}
			else
			{
				return -2;
			}

			var url = string.Format("{0}oPushUpdateCase_V2", _sBaseUrl);
			int nRet = -1;

			if (!string.IsNullOrEmpty(sCcn2ndLine) && sCcn2ndLine.IndexOf(':') == -1)
			{
				string s2NdLineTitle = pushGetTitle42ndLine();
				sCcn2ndLine = translate2Cyrillyc(string.Format("{0}: {1}", s2NdLineTitle, sCcn2ndLine));
			}


			using (var client = new HttpClient())
			{
				var sLanguage = _selectedLangId.Equals("C") ? "Sc" : _selectedLangId;
				var sInstallId = await getSystemVariable( "installID", "");

				var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", nCaseId.ToString()},
					{"p_cph_id", nPhaseId.ToString()},
					{"p_device_token", sToken},
					{"p_new_json", sJson},
					{"p_new_json_date", sJsonDate},
					{"p_ccn", sCcn},
					{"p_ccn_2nd_line", sCcn2ndLine},
					{"p_language", sLanguage},
					{"p_install_id", sInstallId}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						try
						{
							int.TryParse(ExtractStringBetweenTags(sRes, "rowcount"), out nRet);
							if (nRet > 0)
							{
								await pushUpdateDBUpdatedFlag(sCcn, false);
							}
						}
						catch (Exception)
						{
							return -1;
						}
					}
					else
					{
						await insert2MobiErr("cUtils.pushUpdateCase_V2 http", string.Format("params: caseId={0} phaseId={1}", nCaseId, nPhaseId), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return -1;
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushUpdateCase_V2", string.Format("params: caseId ={0}, phaseId = {1}", nCaseId, nPhaseId), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return -1;
				}
			}

			return nRet;
		}

		public async Task<int> pushUpdateAllParties(int nCaseId, int nPhaseId, string sJson)
		{
			// Posts a party JSON for one case/phase. The result is -2 without a token and -1 on
			// every other path, including a 200 reply, so callers cannot tell success from the
			// return value; failures show only in the error log.
			string sToken = "";
			if (DependencyService.Get<IEmulator>().IsEmulator())
			{
				sToken = "test";
			}
			else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
			{
				sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
			}
			else
			{
				return -2;
			}

			var url = string.Format("{0}oPushUpdateAllParties", _sBaseUrl);
			int nRet = -1;

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", nCaseId.ToString()},
					{"p_cph_id", nPhaseId.ToString()},
					{"p_device_token", sToken},
					{"p_new_json", sJson}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						// The reply body is read but never inspected, and nRet keeps its initial
						// -1.
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					}
					else
					{
						await insert2MobiErr("cUtils.pushUpdateAllParties http", string.Format("params: caseId={0} phaseId={1}", nCaseId, nPhaseId), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return -1;
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushUpdateAllParties", string.Format("params: caseId ={0}, phaseId = {1}", nCaseId, nPhaseId), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return -1;
				}
			}

			return nRet;
		}



		public async Task<int> pushUpdateAllEvents(int nCaseId, int nPhaseId, string sJson)
		{
			// Same pattern as pushUpdateAllParties, aimed at the oPushUpdateAllEvents endpoint,
			// with the same -2 and -1 results.
			string sToken = "";
			if (DependencyService.Get<IEmulator>().IsEmulator())
			{
				sToken = "test";
			}
			else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
			{
				sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
			}
			else
			{
				return -2;
			}

			var url = string.Format("{0}oPushUpdateAllEvents", _sBaseUrl);
			int nRet = -1;

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", nCaseId.ToString()},
					{"p_cph_id", nPhaseId.ToString()},
					{"p_device_token", sToken},
					{"p_new_json", sJson}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					}
					else
					{
						await insert2MobiErr("cUtils.pushUpdateAllEvents http", string.Format("params: caseId={0} phaseId={1}", nCaseId, nPhaseId), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return -1;
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushUpdateAllEvents", string.Format("params: caseId ={0}, phaseId = {1}", nCaseId, nPhaseId), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return -1;
				}
			}

			return nRet;
		}


		public async Task<int> pushUpdateAllDocs(int nCaseId, int nPhaseId, string sJson)
		{
			// Same pattern again for oPushUpdateAllDocuments; the results are -2 without a token
			// and -1 otherwise.
			string sToken = "";
			if (DependencyService.Get<IEmulator>().IsEmulator())
			{
				sToken = "test";
			}
			else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
			{
				sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
			}
			else
			{
				return -2;
			}

			var url = string.Format("{0}oPushUpdateAllDocuments", _sBaseUrl);
			int nRet = -1;

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", nCaseId.ToString()},
					{"p_cph_id", nPhaseId.ToString()},
					{"p_device_token", sToken},
					{"p_new_json", sJson}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					}
					else
					{
						await insert2MobiErr("cUtils.pushUpdateAllDocs http", string.Format("params: caseId={0} phaseId={1}", nCaseId, nPhaseId), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return -1;
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.pushUpdateAllDocs", string.Format("params: caseId ={0}, phaseId = {1}", nCaseId, nPhaseId), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return -1;
				}
			}

			return nRet;
		}



		public async Task<int> pushUnsubscribeCase(string sCcn, int nCaseId=-1, int nPhaseId=-1)
		{
			try
			{
				// The default -1 means "look up the ids": getCaseParams reads them from Cases by
				// ccn, which only works while the Cases row still exists.
				if (nCaseId == -1)
				{
					await getCaseParams(sCcn);
					nCaseId = _params4Request.case_id;
					nPhaseId = _params4Request.phase_id;
				}

				int nRet = -1;
				// The local row is flagged toDelete before the server is asked. If the request
				// fails, or no token exists, the flag stays and pushUnsubscribeProblems retries
				// this row later.
				string sql = string.Format("update pushNote set toDelete = 1 where case_id = {0} and phase_id = {1}", nCaseId, nPhaseId);
				try
				{
					nRet = await _dbConnection.ExecuteScalarAsync<int>(sql);
				}
				catch (Exception e)
				{
					await insert2MobiErr("cUtils.pushUnsubscribeCase update pushNote set toDelete = true local", string.Format("ccn: {0}", sCcn), string.Format("Exception: {0}", e.Message));
					nRet = 0;
				}

				string sToken = "";
				if (DependencyService.Get<IEmulator>().IsEmulator())
				{
					sToken = "test";
				}
				else if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
				{
					sToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
				}
				else
				{
					// Returning -2 here leaves the toDelete flag set, so the row waits for a later
					// retry.
					return -2;
				}

				var url = string.Format("{0}oPushDeleteCase", _sBaseUrl);
				using (var client = new HttpClient())
				{
					var values = new Dictionary<string, string>
				{
					{"p_cph_cas_id", nCaseId.ToString()},
					{"p_cph_id", nPhaseId.ToString()},
					{"p_device_token", sToken}
				};

					var content = new FormUrlEncodedContent(values);
					content.Headers.Add("Application", "json");

					try
					{
						client.Timeout = TimeSpan.FromSeconds(_timeoutSec);

						var response = await client.PostAsync(url, content);
						if (response.StatusCode == System.Net.HttpStatusCode.OK)
						{
							var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
							try
							{
								int.TryParse(ExtractStringBetweenTags(sRes, "rowcount"), out nRet);
								// The condition also accepts 0, and a reply without a numeric
								// rowcount parses as 0, so any HTTP 200 reply removes the local
								// rows.
								if (nRet >= 0)
								{
									try
									{
										// The delete is keyed by ccn while the flag was set by
										// case and phase, so every PushNote row with this ccn is
										// removed.
										sql = "delete from PushNote where ccn == ? ";
										nRet = await _dbConnection.ExecuteScalarAsync<int>(sql, sCcn);
									}
									catch (Exception e)
									{
										await insert2MobiErr("cUtils.pushUnsubscribeCase delete local", string.Format("ccn: {0}", sCcn), string.Format("Exception: {0}", e.Message));
										nRet = 0;
									}
								}
							}
							catch (Exception)
							{
								return -1;
							}
						}
						else
						{
							await insert2MobiErr("cUtils.pushUnsubscribeCase http", string.Format("params: caseId={0} phaseId={1}", _params4Request.case_id, _params4Request.phase_id), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
							return -1;
						}
					}
					catch (Exception e)
					{
						string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
						await insert2MobiErr("cUtils.pushUnsubscribeCase", string.Format("params: caseId ={0}, phaseId = {1}", _params4Request.case_id, _params4Request.phase_id), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

						return -1;
					}
				}
				return nRet;

			}
			catch (Exception e)
			{
				string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
				await insert2MobiErr("cUtils.pushUnsubscribeCase", string.Format("params: caseId ={0}, phaseId = {1}", _params4Request.case_id, _params4Request.phase_id), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));
				return -1;
			}
		}


//--- system var ------------------------------------------
		public async Task<int> updateSystemVariable(string sName, string sNewVal)
		{
			// Deletes every row with this name, then inserts one new row. The return value is the
			// number of rows deleted, not the insert result, and the two steps do not run in a
			// transaction.
			string sql = "delete from SystemVar where name = ?";
			int res = await _dbConnection.ExecuteAsync(sql, sName);

			await insertSystemVariable(sName, sNewVal);

			return res;
		}

		public async Task<int> insertSystemVariable(string sName, string sNewVal)
		{
			var newSystemVar = new tblSystemVar
			{
				name = sName,
				value = sNewVal
			};

			return await _dbConnection.InsertAsync(newSystemVar).ConfigureAwait(false);
		}

		public async Task<string> getSystemVariable(string sName, string sDefaultVal)
		{
			// When several rows share a name, the loop keeps the last one returned; no rows, or a
			// query error, give sDefaultVal.
			string sql = "select value from SystemVar where name = ?";
			string sRet = sDefaultVal;

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblSystemVar>(sql, sName);

				foreach (tblSystemVar listRow in listRes)
				{
					sRet = listRow.value;
				}
			}
			catch (Exception)
			{
				sRet = sDefaultVal;
			}

			return sRet;
		}

		public double GetIconSize( double nScreenHeight )
		{
			// Only iOS varies the icon size: heights above 570 give 20 and above 670 give 30, so
			// 600 gives 20, 700 gives 30 and 500 stays 16. Android and other platforms always get
			// 16.
			int nRet = 16;
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					if (nScreenHeight > 570)
						nRet = 20;
					if (nScreenHeight > 670)
						nRet = 30;
					break;

				case Device.Android:
					break;
			}

			return nRet;
		}

		public double GetFontSize( double nScreenHeight )
		{
			// On iOS the font size is 12, 14 above 570 and 16 above 670, so a height of 650 gives
			// 14; every other platform gets 10.
			int nRet = 10;
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					nRet = 12;
					if (nScreenHeight > 570)
						nRet = 14;
					if (nScreenHeight > 670)
						nRet = 16;
					break;

				case Device.Android:
					break;
			}

			return nRet;
		}

		public double GetGridrowSpacing(double nScreenHeight)
		{
			// On iOS a height up to 570 gives 7 and anything taller gives 15, because both
			// thresholds set the same value; other platforms get 10.
			int nRet = 10;
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					nRet = 7;
					if (nScreenHeight > 570)
						nRet = 15;
					if (nScreenHeight > 670)
						nRet = 15;
					break;

				case Device.Android:
					break;
			}

			return nRet;
		}

		async Task<int> radnje2DB(string sCcn, List<strucSectionData> lSection)
		{
			// Replaces all Radnje rows of the ccn with the entries dated today or later and
			// returns how many were inserted. The time of day is ignored, so an event from earlier
			// today is still kept.
			int nRet = 0;

			string sql = "delete from Radnje where ccn = ?";
			await _dbConnection.ExecuteAsync(sql, sCcn);

			foreach (strucSectionData obj in lSection)
			{
				DateTime eventDatum = getDateTimeFromRadnje(obj.value);
				// Entries from earlier days are skipped. isoDate is stored as yyyyMMdd so that
				// countRadnjeDBRows can purge past rows with a plain string comparison.
				if ( eventDatum.Date < DateTime.Now.Date)
					continue;
				// insert radnje
				var newRadnja = new tblRadnje
				{
					ccn = sCcn,
					datum = eventDatum,
					isoDate = eventDatum.ToString(@"yyyyMMdd"),
					txt = obj.value
				};

				await _dbConnection.InsertAsync(newRadnja).ConfigureAwait(false);
				nRet++;
			}

			return nRet;
		}
		
		public async Task<string> GetCaseStatusFromDB(string sCcn)
		{
			// The status only comes back when it equals _sArchivedNow; any other status, a missing
			// case or a query error all return "".
			string sSql = "select case_status from cases where ccn = ? and case_status = ?";
			string sRet = "";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sSql, sCcn, _sArchivedNow);
				foreach (tblCasesRow listRow in listRes)
				{
					sRet = listRow.case_status;
				}
			}
			catch (Exception)
			{
			}

			return sRet;
		}

		public async Task<int> SetCaseStatusInDB(string sCcn, string sStatus)
		{
			string sSql = "update Cases set case_status = ? where ccn = ?";

			return await _dbConnection.ExecuteAsync(sSql, sStatus, sCcn);
		}

		public async Task<int> DeleteCaseFromDB(string sCnn)
		{
			string sql = "delete from Cases where ccn = ?";

			return await _dbConnection.ExecuteAsync(sql, sCnn);
		}

		public async Task<int> GetCalendarRowcount()
		{
			int nRet = -1;

			try
			{
				// Returns -1 when the count fails, for example when the Calendar table cannot be
				// read.
				nRet = await _dbConnection.Table<tblCalendar>().CountAsync();
			}
			catch (Exception)
			{
				return -1;
			}

			return nRet;
		}

		public async Task<int> GetCalendarRowExist(string pCalId, string pCaseId)
		{
			// Returns 1 as soon as the query yields any row and 0 otherwise; exceptions are
			// swallowed and also give 0.
			string sSql = "select case_status from cases where cms_event_id = ? and calendar_event_id = ?";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sSql, pCalId, pCaseId);
				foreach (tblCasesRow listRow in listRes)
				{
					return 1;
				}
			}
			catch (Exception)
			{
			}

			return 0;
		}
		
		public async Task<string> getCalendarImageNameFromRadnje(string pCcn, string pCellTxt)
		{
			// Picks the calendar icon for a Radnje cell. Events earlier than now get "" and no
			// icon. Without calendar permission, or without a stored event id, the result is
			// _sCalendarEmpty. When the device calendar no longer has the stored event, the local
			// Calendar row is deleted so the mapping matches the device, and the result is also
			// _sCalendarEmpty; otherwise it is _sCalendarMarked.
			DateTime dtNow = DateTime.Now;

			DateTime dtEvent = getDateTimeFromRadnje(pCellTxt);
			if (dtEvent < dtNow)
				return "";

			PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar );
			if (status != PermissionStatus.Granted)
			{
				return _sCalendarEmpty;
			}

			string sEventIdFromDB = await getCalendarEventIDDB(pCcn, dtEvent);
			if ( string.IsNullOrEmpty( sEventIdFromDB) )
			{
				return _sCalendarEmpty;
			}

			string sEventExtIdFromDB = await getCalendarEventIDDB( pCcn, dtEvent, true);

			status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);
			if (status != PermissionStatus.Granted)
			{
				return _sCalendarEmpty;
			}

			// The platform ICaseCalendar service checks the device calendar using both stored ids,
			// the ccn and the event time.
			if (!DependencyService.Get<ICaseCalendar>().EventExist(sEventIdFromDB, sEventExtIdFromDB, pCcn, dtEvent))
			{
				string sql = "delete from Calendar where calendar_event_id = ?";
				await _dbConnection.ExecuteAsync(sql, sEventIdFromDB);
				return _sCalendarEmpty;
			}

			return _sCalendarMarked;
		}

		public async Task<string> getCalendarEventIDDB(string pCcn, DateTime pDt, bool bExternal = false)
		{
			// Calendar rows are keyed by "ccn - dd.MM.yyyy. HH:mm:ss" built from the event time,
			// so the same ccn and time must be used when the row is stored. Only the first match
			// is used: bExternal selects calendar_extevent_id, otherwise calendar_event_id; no row
			// or an error gives "".
			string sEvent = string.Format("{0} - {1}", pCcn, pDt.ToString("dd.MM.yyyy. HH:mm:ss"));
			string sSql = "select cms_event_id, calendar_event_id, calendar_extevent_id from Calendar where cms_event_id = ?";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCalendar>(sSql, sEvent);
				if (listRes.Count == 0)
					return "";

				if (bExternal)
					return listRes[0].calendar_extevent_id;

				return listRes[0].calendar_event_id;
			}
			catch (Exception)
			{
			}

			return "";
		}

		public async Task<int> getCalendarRowIDDB(string pCcn, DateTime pDt)
		{
			// Same key as getCalendarEventIDDB; returns the row Id of the first match, or 0 when
			// there is no match or the query fails.
			string sEvent = string.Format("{0} - {1}", pCcn, pDt.ToString("dd.MM.yyyy. HH:mm:ss"));
			string sSql = "select id from Calendar where cms_event_id = ?";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCalendar>(sSql, sEvent);
				if (listRes.Count == 0)
					return 0;

				return listRes[0].Id;
			}
			catch (Exception)
			{
			}

			return 0;
		}

		public DateTime getDateTimeFromRadnje(string sCellTxt)
		{
			// Looks for a bracketed timestamp "(dd.MM.yyyy HH:mm:ss)": 19 characters between the
			// brackets, so the closing bracket sits 20 positions after the opening one. Bracket
			// pairs of any other length are skipped and the search continues after them.
			DateTime dtNow= DateTime.Now;

			// find first pair of brackets
			int nStartIdx = 0;
			int nFinishIdx = 0;
			// Each pass searches for the next '(' from the last ')' found. A missing '(' or ')'
			// ends the search with _errorDateTime.
			do
			{
				nStartIdx = sCellTxt.IndexOf("(", nFinishIdx, StringComparison.CurrentCultureIgnoreCase);
				if( nStartIdx == -1)
					return _errorDateTime; // error date time

				nFinishIdx = sCellTxt.IndexOf(")", nStartIdx, StringComparison.CurrentCultureIgnoreCase);
				if (nFinishIdx == -1)
					return _errorDateTime; // error date time

			} while (nFinishIdx - nStartIdx != 20 );

			// Splitting on space, ':' and '.' with empty entries removed yields day, month, year,
			// hour, minute and second; any other count of parts is treated as an error.
			string[] as1 = sCellTxt.Substring(nStartIdx + 1, 19).Split(new Char[] { ' ', ':', '.' }, StringSplitOptions.RemoveEmptyEntries);
			if (as1.Length != 6)
				return _errorDateTime;

			DateTime dtNew;
			try {
				// Non-numeric parts or out-of-range values such as month 13 throw here; the error
				// is logged and _errorDateTime is returned.
				dtNew = new DateTime(int.Parse(as1[2]), int.Parse(as1[1]), int.Parse(as1[0]), int.Parse(as1[3]), int.Parse(as1[4]), int.Parse(as1[5]));
			}
			catch( Exception e1)
			{
				// The method is synchronous, so the log call is started without waiting for it to
				// finish.
				insert2MobiErr("cUtils.getDateTimeFromRadnje", string.Format("cell txt: {0}", sCellTxt), e1.Message);
				return _errorDateTime; // error date time
			}

			return dtNew;
		}

		public void setJsonString( string pJson )
		{
			// Null or empty input becomes "{}", so getCaseSectionValues later finds no sections
			// and returns an empty list. Malformed JSON, or JSON that is not an object, makes
			// JObject.Parse throw to the caller.
			if (pJson == null || pJson.Length == 0)
				pJson = "{}";

			_jsonCase = JObject.Parse(pJson);
		}

		// Rows of one section of the case JSON set by setJsonString; with the hearings' index (2) only the first ten
		// hearings are returned, followed by the section's last ("Prikaži sve") row when there are more.
		public List<strucSectionData> getCaseSectionValues(string sSection, int nSectionIdx = -1)
		{
			List<strucSectionData> lRet = new List<strucSectionData>();
			if (_jsonCase == null || !(_jsonCase[sSection] is JArray arrSection) || arrSection.Count == 0)
				return lRet;

			// Rows come from the first element of the section array. A row missing "p", "t", "v"
			// or "id" gets "" for that field, so later code can call Equals and Length without
			// null checks.
			foreach (JToken row in arrSection[0])
			{
				lRet.Add(new strucSectionData
				{
					key = (string)row["p"] ?? "",
					title = (string)row["t"] ?? "",
					value = (string)row["v"] ?? "",
					id = (string)row["id"] ?? ""
				});
			}

			// Trace with 15 hearings plus the trailing row: the trailing row is removed, leaving
			// 15; the list is cut to 10 and the trailing row is added back, giving 11. With 8
			// hearings the trailing row is removed and not added back, giving 8. A trailing row is
			// recognised only by an empty key.
			if (nSectionIdx == 2 && lRet.Count > 0 && lRet[lRet.Count - 1].key.Length == 0)
			{
				strucSectionData showAll = lRet[lRet.Count - 1];
				lRet.RemoveAt(lRet.Count - 1);
				if (lRet.Count > 10)
				{
					lRet.RemoveRange(10, lRet.Count - 10);
					lRet.Add(showAll);
				}
			}

			return lRet;
		}


		public async Task<int> deleteWacFromDB(string sCcn)
		{
			// The push subscription is removed first because pushUnsubscribeCase looks up case and
			// phase from the Cases row, which the delete below removes. The return value is the
			// number of Cases rows deleted, or -1 when an exception is logged.
			int nRet = -1;
			try
			{
				int nCount = await pushIsCaseInPushTable(sCcn);
				if (nCount > 0)
				{
					await pushUnsubscribeCase(sCcn);
				}

				// Cases, SecLine and Radnje are all cleared for the ccn, so no second-line or
				// event rows are left behind.
				string sql = "delete from Cases where ccn = ?";
				nRet = await _dbConnection.ExecuteAsync(sql, sCcn);

				sql = "delete from SecLine where ccn = ?";
				await _dbConnection.ExecuteAsync(sql, sCcn);

				sql = "delete from Radnje where ccn = ?";
				await _dbConnection.ExecuteAsync(sql, sCcn);
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.deleteWacFromDB", string.Format("params: ccn={0}", sCcn), string.Format("{0}", e.Message));
			}

			return nRet;
		}

		public async Task<string> getWaccDataFromDB(string sCcn)
		{
			// Returns "wacc#user_desc" for the ccn, or "" when the case is missing or the read
			// fails. When several rows match, the last one wins.
			string sql = "select wacc, user_desc from Cases where ccn = ?";
			string sRet = "";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sql, sCcn);

				foreach (tblCasesRow listRow in listRes)
				{
					String sWacc = listRow.wacc;
					// A 20-character wacc is shown in four blocks of five, so
					// "AAAAABBBBBCCCCCDDDDD" becomes "AAAAA BBBBB CCCCC DDDDD"; other lengths are
					// kept as they are.
					if (sWacc.Length == 20)
					{
						sWacc = string.Format("{0} {1} {2} {3}", sWacc.Substring(0, 5), sWacc.Substring(5, 5), sWacc.Substring(10, 5), sWacc.Substring(15, 5));
					}
					sRet = string.Format("{0}#{1}", sWacc, listRow.user_desc);
				}
			}
			catch (Exception)
			{
			}

			return sRet;
		}

		public async Task<int> getWaccCasesFromDBToList()
		{
			// Lists only cases with access_type 0, the kind wacc2DB inserts, into _lCasesToShow
			// and returns their count; query errors leave the list empty.
			_lCasesToShow.Clear();

			string sql = "select ccn, user_desc from cases where access_type = 0";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sql);

				foreach (tblCasesRow listRow in listRes)
				{
					strucCasesOverwiev newCase = new strucCasesOverwiev();
					newCase.ccn = listRow.ccn;
					newCase.user_desc = listRow.user_desc;

					_lCasesToShow.Add(newCase);
				}
			}
			catch (Exception)
			{
			}

			return _lCasesToShow.Count;
		}

		public async Task<int> IsDBJsonEmpty(string sCcn)
		{
			// Returns 1 when json_new is null or empty, which also covers an unknown ccn or a
			// failed read because _jsonData is reset first; otherwise 0.
			await GetJsonDataFromDB(sCcn);

			if (string.IsNullOrEmpty(_jsonData.json_new))
				return 1;

			return 0;
		}

		public async Task<int> GetJsonDataFromDB(string sCcn)
		{
			// Resetting first makes an unknown ccn leave null fields instead of the previous
			// case's data. The result is 1 on a query exception and 0 otherwise, including when no
			// row matched.
			_jsonData = new structJsonData();
			string sql = "select json_new, last_updated_date from Cases where ccn = ?";

			try
			{
				var listRes = await _dbConnection.QueryAsync<structJsonData>(sql, sCcn);

				foreach (structJsonData listRow in listRes)
				{
					_jsonData.json_new= listRow.json_new;
					_jsonData.last_updated_date= listRow.last_updated_date;
				}
			}
			catch (Exception)
			{
				return 1;
			}

			return 0;
		}

		public async Task<int> getCaseParams(string sCcn)
		{
			// Builds a fresh request object so values from a previous case never leak in.
			// Credentials come from the app properties before the row is read; if no row matches,
			// the ids keep their defaults.
			_params4Request = new requestData();

			_params4Request.username = getAccUsername();
			_params4Request.password = getAccPassword();

			string sql = "select access_type, wacc, case_id, phase_id, prt_id from Cases where ccn = ?";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sql, sCcn);

				foreach (tblCasesRow listRow in listRes)
				{
					_params4Request.wacc = listRow.wacc;
					_params4Request.case_id = listRow.case_id;
					_params4Request.phase_id = listRow.phase_id;
					_params4Request.prt_id = listRow.prt_id;
					_params4Request.ccn = sCcn;
					// Account cases (access_type 1) are requested with username and password and
					// an empty ccn. Any other access type is requested by ccn with blank
					// credentials, matching how getCaseList4Update builds its requests.
					if (listRow.access_type == 1)
					{
						_params4Request.ccn = "";
					}
					else
					{
						_params4Request.username = "";
						_params4Request.password = "";
					}
				}
			}
			catch (Exception)
			{
				return 1;
			}

			return 0;
		}

		public async Task<int> setCaseJsonNew2Json(string sCcn)
		{
			// Copying json_new into json marks the current data as seen: getCasesListFromDB flags
			// a case as updated only while the two columns differ.
			string sql = "update Cases set json = json_new where ccn = ?";

			return await _dbConnection.ExecuteAsync(sql, sCcn);
		}

		public bool isOldJsonEmpty()
		{
			// Reflects only the last getSectionJsonFromDB call made with bTakeOldData true.
			return _bLastOldJsonIsEmpty;
		}

		public bool isSearchPhraseInside(string sCellText, string sSearchTerm)
		{
			// Returns true as soon as any term not starting with '-' occurs in the cell, ignoring
			// case. Terms with '-' are skipped rather than used to exclude, so "abc -def" matches
			// "xabcx" even when "def" is also present. An empty search text returns false.
			string[] as1 = sSearchTerm.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			for (int nIdx = 0; nIdx < as1.Length; nIdx++) // search all fields in one cell
			{
				if (as1[nIdx][0] == '-')
					continue;

				if (sCellText.IndexOf(as1[nIdx], StringComparison.CurrentCultureIgnoreCase) != -1)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Upper-cases the input and transliterates it to Latin. The lowercase š, ć, č, ž and đ
		/// replacements then lift any of those letters still left in lowercase, so every term is
		/// upper case before matching.
		/// </summary>
		public async Task<int> searchCasesDB(string sIn)
		{
			string sSQL = "";
			string sNot = "";
			bool bNegation = false;
			sIn = sIn.ToUpper();

			sIn = translate2Latin(sIn);
			sIn = sIn.Replace("š", "Š").Replace("ć", "Ć").Replace("č", "Č").Replace("ž", "Ž").Replace("đ", "Đ");

			var asParams = sIn.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			// No terms, or any term shorter than 3 characters, returns -1 before the database is
			// touched: "ab cde" gives -1. The length check counts a leading '-', so "-ab" passes.
			bool bAnyPhraseInComparison = asParams.Length == 0 || Array.Exists(asParams, obj => obj.Length < 3);

			if (bAnyPhraseInComparison)
				return -1;

			// Only the first term goes to SQL; a leading '-' turns it into an exclusion.
			if (asParams[0][0] == '-')
			{
				asParams[0] = asParams[0].Substring(1);
				sNot = " not ";
			}

			sIn = string.Format("%{0}%", sIn);
			asParams[0] = string.Format("%{0}%", asParams[0]);

			// For "ABC" both placeholders get "%ABC%" and the filter is "json_new like ? or ccn
			// like ?". For "-ABC" it becomes "json_new not like ? and ccn not like ?", so a row is
			// kept only when neither column contains the term.
			sSQL = string.Format("select ccn, user_desc, ifNull(json, '')!=ifNull(json_new, '') as updated, json_new from cases where json_new {0} like ? {2} ccn {1} like ? COLLATE NOCASE", sNot, sNot, sNot.Length > 0 ? "and" : "or");

			try
			{
				_lCasesToShow.Clear();

				// SQLite's LIKE ignores case only for ASCII letters, so letters such as Š and š
				// still differ inside this SQL filter.
				await _dbConnection.ExecuteAsync("PRAGMA case_sensitive_like = false;");

				var listRes = await _dbConnection.QueryAsync<strucCasesOverwiev>(sSQL, asParams[0], asParams[0]);
				if (listRes.Count == 0)
				{
					return 0;
				}


				// Every further term is checked in memory against the upper-cased json_new only,
				// never against the ccn. bNegation holds the required result of Contains: true for
				// a plain term and false for a '-' term.
				for (int nIdx = 1; nIdx < asParams.Length; nIdx++)
				{
					if (asParams[nIdx][0] == '-')
					{
						asParams[nIdx] = asParams[nIdx].Substring(1);
						bNegation = false;
					}
					else
					{
						bNegation = true;
					}

					// With terms "ABC DEF -GHI", rows left by the SQL step must also contain DEF
					// and must not contain GHI. An empty result ends the search with 0.
					listRes = listRes.FindAll(obj => obj.json_new.ToUpper().Contains(asParams[nIdx]) == bNegation);
					if (listRes.Count == 0)
					{
						return 0;
					}
				}





				// The fallback text for cases without a user description comes from SecLine
				// through updateSecLineFromDB, with the label chosen the same way as in
				// pushGetTitle42ndLine.
				string[] as2nd = { "", "CTP_NAME", "BEGIN_DATE", "SUD", "SUDIJA", "TUŽITELJ", "TUŽENI" };
				string[] asTitle = { "", "Vrsta predmeta", "Datum početka", "Sud", "Sudija", "Tužioc", "Tuženi" };
				await updateSecLineFromDB();
				int nIdx2 = Array.FindIndex(as2nd, obj => obj.Equals(_alternativeTxtInCasesList));
				var sTranslatedTitle = translate2Cyrillyc(translateString(asTitle[nIdx2]));
				string s = "";
				foreach (strucCasesOverwiev listRow in listRes)
				{
					strucCasesOverwiev newCase = new strucCasesOverwiev();
					newCase.ccn = listRow.ccn;
					newCase.user_desc = _selectedLangId.Equals("C", StringComparison.OrdinalIgnoreCase) ? translate2Cyrillyc(listRow.user_desc) : listRow.user_desc;
					if (string.IsNullOrEmpty(newCase.user_desc) && _alternativeTxtInCasesList.Length > 0)
					{
						try
						{
							// When no SecLine row matches the ccn, Find returns null and reading
							// aRow.Value throws; the catch logs it and leaves the description
							// empty.
							gridSimpleDataRow aRow = _l2ndLineCaseDesc.Find(obj => obj.Title.Equals(newCase.ccn));
							newCase.user_desc = "";

							if (!string.IsNullOrEmpty(aRow.Value))
							{
								s = (_selectedLangId == "S" || _selectedLangId == "C") ? translate2Cyrillyc(aRow.Value) : aRow.Value;
								newCase.user_desc = string.Format("{0} : {1} ", sTranslatedTitle, s);
							}
						}
						catch (Exception exc)
						{
							newCase.user_desc = "";
							await insert2MobiErr("cUtils.getCasesListFromDB", string.Format("ExcludeArchived = {0}", _bExcludeArchivedCases.ToString()), exc.Message);
						}
					}

					newCase.updated = listRow.updated;
					// Updated rows get the red "more" icon, all others the plain one.
					newCase.moreImage = newCase.updated ? "iconMoreRed.png" : "iconMore.png";

					_lCasesToShow.Add(newCase);
				}
			}
			catch (Exception e)
			{
				// Any exception ends the search with the number of rows collected so far.
				return _lCasesToShow.Count;
			}

			return _lCasesToShow.Count;
		}


		public async Task<int> searchCasesDB_old4(string sIn)
		{
			// Matches the whole input as one LIKE pattern against json_new or ccn, with no
			// per-term handling or length check, and optionally skips archived cases.
			string sSQL = "";
			sIn = sIn.ToUpper();

			sIn = translate2Latin(sIn);
			sIn = sIn.Replace("š", "Š").Replace("ć", "Ć").Replace("č", "Č").Replace("ž", "Ž").Replace("đ", "Đ");

			sIn = string.Format("%{0}%", sIn); ;
			sSQL = "select ccn, user_desc, ifNull(json, '')!=ifNull(json_new, '') from cases";
			// The archived status is listed in both Latin and Cyrillic spelling.
			if (_bExcludeArchivedCases)
			{
				sSQL += " where case_status not in ('arhiviran', 'архивиран') and (json_new like ? or ccn like ? COLLATE NOCASE)";
			}
			else
			{
				sSQL += " where json_new like ? or ccn like ? COLLATE NOCASE";
			}

			try
			{
				_lCasesToShow.Clear();

				await _dbConnection.ExecuteAsync("PRAGMA case_sensitive_like = false;");

				var listRes = await _dbConnection.QueryAsync<strucCasesOverwiev>(sSQL, sIn, sIn);
				if (listRes.Count == 0)
				{
					return 0;
				}

				string[] as2nd = { "", "CTP_NAME", "BEGIN_DATE", "SUD", "SUDIJA", "TUŽITELJ", "TUŽENI" };
				string[] asTitle = { "", "Vrsta predmeta", "Datum početka", "Sud", "Sudija", "Tužioc", "Tuženi" };
				await updateSecLineFromDB();
				int nIdx2 = Array.FindIndex(as2nd, obj => obj.Equals(_alternativeTxtInCasesList));
				var sTranslatedTitle = translate2Cyrillyc(translateString(asTitle[nIdx2]));

				string s = "";
				foreach (strucCasesOverwiev listRow in listRes)
				{
					strucCasesOverwiev newCase = new strucCasesOverwiev();
					newCase.ccn = listRow.ccn;
					newCase.user_desc = _selectedLangId.Equals("C", StringComparison.OrdinalIgnoreCase) ? translate2Cyrillyc(listRow.user_desc) : listRow.user_desc;
					if (string.IsNullOrEmpty(newCase.user_desc) && _alternativeTxtInCasesList.Length > 0)
					{
						try
						{
							gridSimpleDataRow aRow = _l2ndLineCaseDesc.Find(obj => obj.Title.Equals(newCase.ccn));
							newCase.user_desc = "";

							if (!string.IsNullOrEmpty(aRow.Value))
							{
								s = ( _selectedLangId == "S" || _selectedLangId == "C") ? translate2Cyrillyc(aRow.Value) : aRow.Value;
								newCase.user_desc = string.Format("{0} : {1} ", sTranslatedTitle, s);
							}
						}
						catch (Exception exc)
						{
							newCase.user_desc = "";
							await insert2MobiErr("cUtils.getCasesListFromDB", string.Format("ExcludeArchived = {0}", _bExcludeArchivedCases.ToString()), exc.Message);
						}
					}

					newCase.updated = listRow.updated;

					_lCasesToShow.Add(newCase);
				}


			}
			catch (Exception e)
			{
				return _lCasesToShow.Count;
			}

			return _lCasesToShow.Count;
		}



		public async Task<int> searchCasesDB_old2(string sIn)
		{
			// Builds one SQL text with every term written into it: each term adds "(json_new like
			// ... or ccn like ...)" joined by and. A '-' puts not only before the json_new test.
			// Any term shorter than 3 characters returns 1 without searching.
			bool bNegation = false;
			string sSQL = "";
			sIn = sIn.ToLower();

			sIn = translate2Latin(sIn);

			var asParams = sIn.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			bool bAnyPhraseInComparison = Array.Exists(asParams, obj => obj.Length < 3);

			if (bAnyPhraseInComparison)
				return 1;

			if (asParams[0][0] == '-')
			{
				asParams[0] = asParams[0].Substring(1);
				bNegation = true;
			}
			sSQL = string.Format("select ccn, wacc, user_desc, json, json_new from cases where ( lower(json_new) {0} like '%{1}%' or lower(ccn) like '%{1}%')", bNegation ? " not " : "", asParams[0].ToLower());
			for (int nIdx = 1; nIdx < asParams.Length; nIdx++)
			{
				if (asParams[nIdx][0] == '-')
				{
					asParams[nIdx] = asParams[nIdx].Substring(1);
					bNegation = true;
				}
				else
				{
					bNegation = false;
				}

				sSQL += string.Format(" and (lower(json_new) {0} like '%{1}%' or lower(ccn) like '%{1}%')", bNegation ? " not " : "", asParams[nIdx].ToLower());
			}

			// The built SQL goes in as sFilteredSql, which replaces the whole default query in
			// getCasesListFromDB, so the ExcludeArchived argument has no effect on the result.
			await getCasesListFromDB(_bExcludeArchivedCases, sSQL);

			return 0;
		}

		public async Task<int> searchCasesDB_old(string sIn)
		{
			// Same term handling and SQL building as searchCasesDB_old2, with the same return
			// values.
			bool bNegation = false;
			string sSQL = "";
			sIn = sIn.ToLower();

			sIn = translate2Latin( sIn );

			var asParams = sIn.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			bool bAnyPhraseInComparison = Array.Exists(asParams, obj => obj.Length < 3);

			if (bAnyPhraseInComparison)
				return 1;

			if (asParams[0][0] == '-')
			{
				asParams[0] = asParams[0].Substring(1);
				bNegation = true;
			}
			sSQL = string.Format("select ccn, wacc, user_desc, json, json_new from cases where ( lower(json_new) {0} like '%{1}%' or lower(ccn) like '%{1}%')", bNegation ? " not " : "", asParams[0].ToLower());
			for (int nIdx = 1; nIdx < asParams.Length; nIdx++)
			{
				if (asParams[nIdx][0] == '-')
				{
					asParams[nIdx] = asParams[nIdx].Substring(1);
					bNegation = true;
				}
				else
				{
					bNegation = false;
				}

				sSQL += string.Format(" and (lower(json_new) {0} like '%{1}%' or lower(ccn) like '%{1}%')", bNegation ? " not " : "", asParams[nIdx].ToLower());
			}

			await getCasesListFromDB(_bExcludeArchivedCases, sSQL);

			return 0;
		}

		public async Task<int> setCaseLastLocalUpdateDateWhereCcnIn(string sCcnIn)
		{
			// sCcnIn must be a complete SQL list including parentheses, such as ('A','B'). The
			// stamp uses yyMMddHHmmss, twelve digits that sort in time order as text.
			string sNewDate = DateTime.Now.ToString("yyMMddHHmmss");

			// The values are written straight into the SQL text rather than bound as parameters.
			string sql = string.Format("update Cases set last_local_updated_date = '{0}' where ccn in {1}", sNewDate, sCcnIn);

			return await _dbConnection.ExecuteAsync(sql);
		}

		public async Task<int> setCaseLastLocalUpdateDate(string sCcn, string sDate)
		{
			string sql = "update Cases set last_local_updated_date = ? where ccn = ?";

			return await _dbConnection.ExecuteAsync(sql, sDate, sCcn);
		}

		public async Task<string> getCaseMinimalLastLocalUpdateDate()
		{
			// MIN without GROUP BY always yields one row, so an empty table gives null rather than
			// "". With the fixed-width date format the text minimum is also the earliest date.
			string sql = "select min(last_local_updated_date) as last_local_updated_date from cases";
			string sRet = "";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sql);

				foreach (tblCasesRow listRow in listRes)
				{
					sRet = listRow.last_local_updated_date;
				}
			}
			catch (Exception)
			{
			}

			return sRet;
		}

		public async Task<string> getCaseLastLocalUpdateDate(string sCcn)
		{
			// Returns "" for an unknown ccn or a failed read; with several matches the last one
			// wins.
			string sql = "select last_local_updated_date from cases where ccn = ?";
			string sRet = "";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sql, sCcn);

				foreach (tblCasesRow listRow in listRes)
				{
					sRet = listRow.last_local_updated_date;
				}
			}
			catch (Exception)
			{
			}

			return sRet;
		}

		public async Task<string> getSectionJsonFromDB(string sCcn, string sSection, bool bTakeOldData=false)
		{
			// bTakeOldData reads the json column (data already seen) instead of json_new. The
			// default "{}" stands in when the ccn has no row.
			string sField = bTakeOldData ? "json" : "json_new";
			string sql = string.Format("select {0} from cases where ccn = ?", sField);
			string sJson = "{}";

			try
			{
				var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sql, sCcn);

				foreach (tblCasesRow listRow in listRes)
				{
					if (bTakeOldData)
					{
						sJson = listRow.json;
					}
					else
					{
						sJson = listRow.json_new;
					}
				}

				// An unknown ccn leaves "{}", which is not empty, so the flag is then false.
				if (bTakeOldData)
					_bLastOldJsonIsEmpty = sJson == null || sJson.Length == 0;

				// An empty section name returns the whole stored JSON, which can be null.
				if (sSection.Equals(""))
					return sJson;

				JObject jsonRes = JObject.Parse(sJson);
				// Returns the first element of the section array as text. A missing section, null
				// JSON or a parse error all give "[]".
				return jsonRes[sSection][0].ToString();
			}
			catch (Exception)
			{
				return "[]";
			}
		}

		public async Task<string> getCaseSecLineFromDB(string sCcn, string sSecLineDef)
		{
			// as2nd and asDbField are parallel: "SUDIJA" at index 4 reads the sudija column. Index
			// 0 (the empty value) and unknown values fail the nIdx < 1 test and return "", so only
			// columns from the fixed array ever reach the SQL text.
			string [] as2nd = { "", "CTP_NAME", "BEGIN_DATE", "SUD", "SUDIJA", "TUŽITELJ", "TUŽENI" };
			string[] asDbField = { "ccn", "vrsta", "datum_pocetka", "sud", "sudija", "tuzilac", "tuzeni" };

			int nIdx = Array.FindIndex(as2nd, obj => obj.Equals(sSecLineDef));
			if (nIdx < 1)
			{
				return "";
			}

			try
			{
				// Only the first row is used; a missing row or an empty value gives "".
				string sql = string.Format("select ccn as title, {0} as value from SecLine where ccn = ?", asDbField[nIdx]);
				List<gridSimpleDataRow> listRes = new List<gridSimpleDataRow>();

				listRes = await _dbConnection.QueryAsync<gridSimpleDataRow>(sql, sCcn);

				if (listRes == null || listRes.Count == 0)
					return "";

				if (string.IsNullOrEmpty(listRes[0].Value))
					return "";

				return listRes[0].Value;
			}
			catch (Exception e)
			{
				await insert2MobiErr("getCaseSecLineFromDB", string.Format("ccn: {0}, secLineDef: {1}", sCcn, sSecLineDef), string.Format("{0}", e.Message));
				return "";
			}
		}

		public async Task<int> updateSecLineFromDB()
		{
			// The list is cleared first, so with no second-line field chosen, or an unknown one,
			// it stays empty and the result is 0.
			_l2ndLineCaseDesc.Clear();

			if (string.IsNullOrEmpty(_alternativeTxtInCasesList))
				return 0;

			string[] as2nd = { "", "CTP_NAME", "BEGIN_DATE", "SUD", "SUDIJA", "TUŽITELJ", "TUŽENI" };
			string[] asDbField = { "ccn", "vrsta", "datum_pocetka", "sud", "sudija", "tuzilac", "tuzeni" };

			int nIdx = Array.FindIndex(as2nd, obj => obj.Equals(_alternativeTxtInCasesList));
			if (nIdx < 1)
			{
				return 0;
			}

			string sql = string.Format("select ccn as title, {0} as value from SecLine", asDbField[nIdx]);
			// Loads the chosen column for every ccn in SecLine and replaces the list object; the
			// result is its count.
			_l2ndLineCaseDesc = await _dbConnection.QueryAsync<gridSimpleDataRow>(sql);
			return _l2ndLineCaseDesc.Count;
		}

		public async Task<string> GetCcnFromDB(string p_case_id, string p_phase_id)
		{
			// Returns the ccn stored for a case/phase pair, "" when there is none, or the last
			// match when there are several. Query errors propagate to the caller.
			string sCcn = "";

			string sql = "select ccn, case_id, phase_id from cases where case_id = ? and phase_id = ?";

			var listRes = await _dbConnection.QueryAsync<CcnCasePhase>(sql, p_case_id, p_phase_id);

			foreach (CcnCasePhase listRow in listRes)
			{
				sCcn = listRow.ccn;
			}

			return sCcn;
		}

		public async Task<int> GetCcnListFromDB( int nAccessType=1)
		{
			_lstCcn.Clear();

			// Fills _lstCcn with the ccns of one access type, account cases by default, and always
			// returns 0.
			string sql = string.Format("select ccn, case_id, phase_id from cases where access_type = {0}", nAccessType);

			var listRes = await _dbConnection.QueryAsync<CcnCasePhase>(sql);
			foreach (CcnCasePhase listRow in listRes)
			{
				_lstCcn.Add(listRow.ccn);
			}

			return 0;
		}

		public async Task<int> getCasesListFromDB(bool ExcludeArchived = false, string sFilteredSql="")
		{
			string[] as2nd = { "", "CTP_NAME", "BEGIN_DATE", "SUD", "SUDIJA", "TUŽITELJ", "TUŽENI" };
			string[] asTitle = { "", "Vrsta predmeta", "Datum početka", "Sud", "Sudija", "Tužioc", "Tuženi" };
			_lCasesToShow.Clear();

			// updated is 'y' only when both json and json_new are non-empty and differ, so a case
			// with no seen data never shows as updated. push is 1 when a PushNote row exists.
			// Sorting by updated desc and push desc puts updated cases first ('y' after 'n' in
			// descending order) and subscribed ones first within each group.
			string sql = "select ccn, user_desc, case when ifnull(json, '') = '' or ifnull(json_new, '') = '' then 'n' when json!=json_new then 'y' else 'n' end as updated, case when exists (select 1 from PushNote where ccn = cases.ccn) then 1 else 0 end as push from cases";
			if (ExcludeArchived)
			{
				sql += " where lower(case_status) not in ('arhiviran', 'архивиран')";
			}
			sql += " order by updated desc, push desc";

			// A non-empty sFilteredSql replaces the whole query, including the archive filter and
			// the ordering; it must return columns that map to strucCasesOverwievQuery.
			if (!string.IsNullOrEmpty(sFilteredSql))
			{
				sql = sFilteredSql;
			}

			var listRes = await _dbConnection.QueryAsync<strucCasesOverwievQuery>(sql);

			await updateSecLineFromDB();

			int nIdx = Array.FindIndex(as2nd, obj => obj.Equals(_alternativeTxtInCasesList));
			var sTranslatedTitle = translate2Cyrillyc(translateString(asTitle[nIdx]));
			// for alternative line in case list,  undefine sTranslatedTitle when string is common field
			if ( nIdx > 4 )
			{
				// The stored tuzilac and tuzeni values already start with their own "Label: " (see
				// updateDBFromJson), so the label is dropped for indexes 5 and 6.
				sTranslatedTitle = "";
			}

			string s = "";
			foreach (strucCasesOverwievQuery listRow in listRes)
			{
				strucCasesOverwiev newCase = new strucCasesOverwiev();
				newCase.ccn = listRow.ccn;
				newCase.pushImage =  (listRow.push == 0) ? "" : "iconDelivery" ;
				newCase.user_desc = _selectedLangId.Equals("C", StringComparison.OrdinalIgnoreCase ) ? translate2Cyrillyc(listRow.user_desc) : listRow.user_desc;
				if (string.IsNullOrEmpty(newCase.user_desc) && _alternativeTxtInCasesList.Length > 0)
				{
					try
					{
						gridSimpleDataRow aRow = _l2ndLineCaseDesc.Find(obj => obj.Title.Equals(newCase.ccn));
						newCase.user_desc = "";

						if (aRow != null && !string.IsNullOrEmpty(aRow.Value))
						{
							s = (_selectedLangId == "S" || _selectedLangId == "C") ? translate2Cyrillyc(aRow.Value) : aRow.Value;
							// With an empty label the text starts with ": "; trimming the colon
							// and then the spaces turns ": Tužilac: X" into "Tužilac: X".
							newCase.user_desc = string.Format("{0}: {1}", sTranslatedTitle, s).TrimStart(new Char[] { ':' }).Trim();
						}
					}
					catch (Exception exc)
					{
						newCase.user_desc = "";
						await insert2MobiErr("cUtils.getCasesListFromDB", string.Format("ExcludeArchived = {0}", ExcludeArchived.ToString()), exc.Message);
					}
				}

				// The query yields 'y' or 'n', compared here ignoring case.
				newCase.updated = listRow.updated.Equals("y", StringComparison.OrdinalIgnoreCase);
				newCase.moreImage = newCase.updated ? "iconMoreRed.png" : "iconMore.png";
				_lCasesToShow.Add(newCase);
			}

			return _lCasesToShow.Count;
		}

		public async Task<int> getCasesListFromDB_old(bool ExcludeArchived = false, string sFilteredSql = "")
		{
			_lCasesToShow.Clear();

			// Finds the second-line text by parsing each case's json_new through setJsonString, so
			// _jsonCase ends up holding the last parsed case. A case counts as updated when json
			// is non-empty and differs from json_new.
			string sql = "select ccn, user_desc, json, json_new from cases";
			if (ExcludeArchived)
			{
				sql += " where lower(case_status) not in ('arhiviran', 'архивиран')";
			}

			if (sFilteredSql.Length>0)
			{
				sql = sFilteredSql;
			}

			var listRes = await _dbConnection.QueryAsync<tblCasesRow>(sql);

			foreach (tblCasesRow listRow in listRes)
			{
				strucCasesOverwiev newCase = new strucCasesOverwiev();
				newCase.ccn = listRow.ccn;
				newCase.user_desc = _selectedLangId.Equals("C", StringComparison.OrdinalIgnoreCase) ? translate2Cyrillyc(listRow.user_desc) : listRow.user_desc;
				if (string.IsNullOrEmpty(newCase.user_desc) && _alternativeTxtInCasesList.Length > 0)
				{
					try
					{
						setJsonString(listRow.json_new);
						var listRes2 = getCaseSectionValues(_alternativeTxtInCasesListSection);
						strucSectionData aRow = listRes2.Find(obj => obj.key.Equals(_alternativeTxtInCasesList));

                        if (aRow != null)
                        {
    						newCase.user_desc = translate2Cyrillyc(string.Format("{0}: {1}", aRow.title, aRow.value));
                        }
					}
					catch (Exception exc)
					{
						newCase.user_desc = "";
						await insert2MobiErr("cUtils.getCasesListFromDB", string.Format("ExcludeArchived = {0}", ExcludeArchived.ToString()), exc.Message);
					}
				}

				newCase.updated = listRow.json.Length > 0 && listRow.json != listRow.json_new;
				_lCasesToShow.Add(newCase);
			}

			return _lCasesToShow.Count;
		}

		public async Task<int> updateDBFromJson(string sStatus, string sJson, string sUpdateDate, int nCaseId, int nPhaseId)
		{
			// Imports one case JSON. The "osnovni" section supplies the CCN, case status and the
			// SUD, CTP_NAME and BEGIN_DATE values; "stranke" supplies the judge and the parties;
			// "radnje" supplies the events. The Cases row, the SecLine row and the Radnje rows are
			// rewritten, and a subscribed case is pushed to the server. The result is the number
			// of Cases rows updated, or 0 on any exception, which is logged with the JSON.
			try
			{
				// read ccn for insert on enter to cases 
				JToken jObject = JObject.Parse(sJson)["osnovni"][0];
				var jsons = JsonConvert.DeserializeObject<List<jsonSection>>(jObject.ToString());
				// When no CCN entry exists, Find returns null and reading .v throws, so the outer
				// catch logs the JSON and returns 0.
				var sCCN = jsons.Find(x => x.p.Equals("CCN", StringComparison.OrdinalIgnoreCase)).v;
				string sCaseStatus = "?";
				if (jsons.Exists(obj => obj.p.Equals("CASE_STATUS")))
				{
					sCaseStatus = jsons.Find(x => x.p.Equals("CASE_STATUS", StringComparison.OrdinalIgnoreCase)).v;
				}
                // UpdateLocalDBCcn runs before the update so that a ccn changed on the server is
                // first moved onto the local rows found by case and phase; otherwise the "where
                // ccn = ?" below would match nothing.
                bool bUpgradeCcnDataAndSaveJsonNew = await UpdateLocalDBCcn( sCCN, nCaseId, nPhaseId) > 0;

				string sql = "update Cases set ";
				List<object> lstArgs = new List<object>();
				// A status starting with 'U' also stamps last_updated_date; any other status
				// updates only the local date, the case status and json_new. An empty sStatus
				// throws at sStatus[0] and ends in the outer catch.
				if (sStatus[0] == 'U')
				{
					sql += "last_updated_date = ?, ";
					lstArgs.Add(sUpdateDate);
				}
				sql += "last_local_updated_date = ?, case_status = ? , json_new = ? where ccn = ?";
				lstArgs.Add(sUpdateDate);
				lstArgs.Add(sCaseStatus);
				lstArgs.Add(sJson);
				lstArgs.Add(sCCN);

				var nCountRes = await _dbConnection.ExecuteAsync(sql, lstArgs.ToArray());

				// update json too in case of new data - needed refresh widget 
				try
				{
					// Filling json only while it is empty gives a first download a baseline, so
					// the next changed json_new shows as updated in getCasesListFromDB.
					sql = "update Cases set  json = json_new where ccn = ? and ifNull(json, '') = ''";
					await _dbConnection.ExecuteAsync(sql, sCCN);
				}
				catch (Exception e)
				{
					await insert2MobiErr("updateDBFromJson", string.Format("sql: {0}", sql), e.Message);
				}


				// json_new is already stored at this point; the SecLine, push and Radnje steps are
				// skipped.
				if (sCaseStatus.Equals("?"))
				{
					return 0; // no data for db - probably json was error message
				}

				string sud = jsons.Find(x => x.p.Equals("SUD", StringComparison.OrdinalIgnoreCase)).v;
				string vrsta = jsons.Find(x => x.p.Equals("CTP_NAME", StringComparison.OrdinalIgnoreCase)).v;
				string datum_pocetka = jsons.Find(x => x.p.Equals("BEGIN_DATE", StringComparison.OrdinalIgnoreCase)).v;

				setJsonString(sJson);
				var lSection = getCaseSectionValues("stranke");

				string sSudija = "";
				string sTuzilac = "";
				string sTuzeni = "";

				try
				{
					strucSectionData rowItem;
					// The party rows are matched by id: "18" gives the judge value, while "1" and
					// "3" give the texts stored as tuzilac and tuzeni.
					rowItem = lSection.Find(obj => obj.id.Equals("18"));

					sSudija = (rowItem == null) ? "" : rowItem.value;
				}
				catch (Exception)
				{
					sSudija = "";
				}

				try
				{
					strucSectionData rowItem;
					rowItem = lSection.Find(obj => obj.id.Equals("1"));
					// The party label is normalised to one capital letter followed by lower case,
					// so "TUŽILAC" becomes "Tužilac" and the stored text is "Tužilac: value".
					// Missing rows give "".
					string sTitle = (rowItem == null || string.IsNullOrEmpty(rowItem.title))  ? "" : rowItem.title[0].ToString().ToUpper() + rowItem.title.Substring(1).ToLower();
					sTuzilac = (rowItem == null) ? "" : string.Format("{0}: {1}", sTitle, rowItem.value);
				}
				catch (Exception)
				{
					sTuzilac = "";
				}

				try
				{
					strucSectionData rowItem;
					rowItem = lSection.Find(obj => obj.id.Equals("3"));
					string sTitle = (rowItem == null || string.IsNullOrEmpty(rowItem.title))  ? "" : rowItem.title[0].ToString().ToUpper() + rowItem.title.Substring(1).ToLower();
					sTuzeni = (rowItem == null) ? "" : string.Format("{0}: {1}", sTitle, rowItem.value);
				}
				catch (Exception)
				{
					sTuzeni = "";
				}

				int nCount = 0;

				// One SecLine row per ccn is kept: it is inserted when none exists, otherwise the
				// first match is updated.
				sql = "select count (id) from SecLine where ccn == ? ";
				nCount = await _dbConnection.ExecuteScalarAsync<int>(sql, sCCN);

				if (nCount == 0)
				{
					// insert 2nd line values
					var tblSecLine = new tblSecLineRow
					{
						ccn = sCCN,
						vrsta = vrsta,
						datum_pocetka = datum_pocetka,
						sud = sud,
						sudija = sSudija,
						tuzeni = sTuzeni, 
						tuzilac = sTuzilac
					};

					await _dbConnection.InsertAsync(tblSecLine).ConfigureAwait(false);
				}
				else
				{
					// update 2nd line values
					var listRes = await _dbConnection.Table<tblSecLineRow>().Where(v => v.ccn == sCCN).FirstAsync();

					listRes.sud = sud;
					listRes.sudija = sSudija;
					listRes.datum_pocetka = datum_pocetka;
					listRes.vrsta = vrsta;
					listRes.tuzeni = sTuzeni;
					listRes.tuzilac = sTuzilac;

					// UpdateAsync works by primary key and returns the rows changed; anything
					// other than 1 is logged together with the JSON.
					nCount = await _dbConnection.UpdateAsync(listRes);
					if (nCount != 1)
					{
						await insert2MobiErr("cUtils.updateDBFromJson", sCCN, sJson);
					}
				}

				if (sStatus[0] == 'U' && await pushIsCaseInPushTable(sCCN) > 0 )
				{
					string sCcnDesc = await getCaseSecLineFromDB(sCCN, _alternativeTxtInCasesList);
					// The flag is set before sending, so if the send fails
					// pushUpdateServerPushTableProblems resends the case later; pushUpdateCase_V2
					// clears the flag after a positive rowcount.
					await pushUpdateDBUpdatedFlag(sCCN, true);
					sCcnDesc = translate2Cyrillyc(sCcnDesc);
					pushUpdateCase_V2(nCaseId, nPhaseId, sCCN, sCcnDesc, sJson, sUpdateDate);
				}

				// The Radnje rows are rebuilt from the "radnje" section of this same JSON, which
				// setJsonString loaded above.
				lSection = getCaseSectionValues("radnje");
				await radnje2DB(sCCN, lSection);
				return nCountRes;
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.updateDBFromJson", "", string.Format("{0}: Json: {1}", e.Message, sJson));
				return 0;
			}
		}

		async Task<int> UpdateLocalDBCcn( string psNewCcn, int pnCaseId, int pnPhaseId)
		{
			// Compares the ccn stored for the case/phase with the one in the new JSON and returns
			// 0 when they match. Otherwise the change is logged and the ccn is rewritten in Cases
			// and PushNote by case and phase, and in SecLine and Radnje by the old ccn. The result
			// is the total number of rows changed, or 0 after a logged exception.
			string sSql = "";
			int res = 0;
			try
			{
				string sOldCcn = await GetCcnFromDB(pnCaseId.ToString(), pnPhaseId.ToString() );
				if (sOldCcn.Equals(psNewCcn))
					return 0;

				// The ccn change goes to the remote error log as a record, even though nothing
				// failed.
				await insert2MobiErr("cUtils.UpdateLocalDBCcn", "", string.Format("ccn: #{0}# -> #{1}# CaseId={2}; PhaseId={3}", sOldCcn, psNewCcn, pnCaseId, pnPhaseId));

				// update cases
				sSql = "update Cases set ccn = ? where case_id = ? and phase_id = ?";
				res += await _dbConnection.ExecuteAsync(sSql, psNewCcn, pnCaseId, pnPhaseId);
			
				// update push
				sSql = "update PushNote set ccn = ? where case_id = ? and phase_id = ?";
				res += await _dbConnection.ExecuteAsync(sSql, psNewCcn, pnCaseId, pnPhaseId);

				// update second line
				sSql = "update SecLine set ccn = ? where ccn = ?";
				// Renaming "A" to "B" with one row in each of Cases, PushNote and SecLine and
				// three Radnje rows returns 6, which updateDBFromJson reads as a change.
				res += await _dbConnection.ExecuteAsync(sSql, psNewCcn, sOldCcn);

				// update radnje
				sSql = "update Radnje set ccn = ? where ccn = ?";
				res += await _dbConnection.ExecuteAsync(sSql, psNewCcn, sOldCcn);
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.UpdateLocalDBCcn", "", string.Format("SQL: {0}: Error: {1}", sSql, e.Message));
				return 0;
			}

			return res;
		}


		public async Task<int> langDB2List(bool forced = true)
		{
			// With forced false and a list that already has entries, nothing is reloaded and 1 is
			// returned. Otherwise the shared cConstants._lstLang, which translateString reads, is
			// refilled from the Lang table and 0 is returned.
			if (!forced && cConstants._lstLang.Count > 0)
				return 1;

			string sql = "select lang, txt from Lang";

			cConstants._lstLang.Clear();

			var listRes = await _dbConnection.QueryAsync<tblLangRow>(sql);

			foreach (tblLangRow listRow in listRes)
			{
				strucLanguage newRec = new strucLanguage();
				newRec.lang = listRow.lang;
				newRec.txt = listRow.txt;

				cConstants._lstLang.Add(newRec);
			}

			return 0;
		}

		public async Task<int> langJson2DB(JArray arrLang)
		{
			// Every element needs "lbl" and "prevod"; rows are appended, and existing Lang rows
			// are removed only by deleteDB_all_lang_rows. The result is the number of elements
			// processed.
			int nCount = 0;
			foreach (JToken obj in arrLang)
			{
				nCount++;
				string s1 = obj["lbl"].ToString();
				string s2 = obj["prevod"].ToString();
				tblLangRow newLang = new tblLangRow
				{
					lang = s1,
					txt = s2
				};

				await _dbConnection.InsertAsync(newLang).ConfigureAwait(false);
			}

			return nCount;
		}


		public async Task<int> deleteDB_all_lang_rows()
		{
			string sql = "delete from Lang";
			return await _dbConnection.ExecuteAsync(sql);
		}


		public async Task<int> deleteDB_all_account_cases()
		{
			// SecLine and Radnje are cleared before Cases because their subqueries find the ccns
			// through the account cases; deleting Cases first would leave those subqueries empty.
			string sql = "delete from SecLine where ccn in (select ccn from cases where access_type = 1)";
			await _dbConnection.ExecuteAsync(sql);

			sql = "delete from Radnje where ccn in (select ccn from cases where access_type = 1)";
			await _dbConnection.ExecuteAsync(sql);

			sql = "delete from Cases where access_type = 1";
			int res = await _dbConnection.ExecuteAsync(sql);

			// pushUnsubscribeProblems then finds PushNote rows whose case no longer exists and
			// unsubscribes them.
			pushUnsubscribeProblems();

			return res;
		}

		public async Task<int> deleteDB_update_flag_is_zero()
		{
			// Removes the account cases that accJson2DB did not flag again, children before
			// parents for the same subquery reason as in deleteDB_all_account_cases.
			string sql = "delete from SecLine where ccn in (select ccn from cases where access_type = 1 and update_flag = 0)";
			await _dbConnection.ExecuteAsync(sql);

			sql = "delete from Radnje where ccn in (select ccn from cases where access_type = 1 and update_flag = 0)";
			await _dbConnection.ExecuteAsync(sql);

			sql = "delete from Cases where access_type = 1 and update_flag = 0";
			int res = await _dbConnection.ExecuteAsync(sql);

			return res;
		}


		public async Task<int> updateDB_resetLastUpdateDate()
		{
			// Blanks both dates and both JSON columns of every case and wipes SecLine and Radnje,
			// so every case is treated as never downloaded; the result is the number of Cases rows
			// changed.
			string sql = "update Cases set last_updated_date = ?, last_local_updated_date = ?, json = '', json_new=''";
			int res = await _dbConnection.ExecuteAsync(sql, _blankDate, _blankDate);

			sql = "delete from SecLine";
			await _dbConnection.ExecuteAsync(sql);

			sql = "delete from Radnje";
			await _dbConnection.ExecuteAsync(sql);

			return res;
		}

		public async Task<int> updateDB_update_flag(int pNewFlag)
		{
			string sql = string.Format("update Cases set update_flag = {0} where access_type = 1", pNewFlag);

			return await _dbConnection.ExecuteAsync(sql);
		}

		public async Task<int> updateDB_update_json(string sCcn)
		{
			string sql = "update Cases set json = json_new where ccn = ?";

			return await _dbConnection.ExecuteAsync(sql, sCcn);
		}

		public async Task<int> countDBCasesWithData()
		{
			// Counts cases whose last_updated_date differs from _blankDate; in SQL a NULL date
			// fails the != test and is not counted.
			string sql = string.Format("select count (id) from cases where last_updated_date != '{0}' ", _blankDate);
			return await _dbConnection.ExecuteScalarAsync<int>(sql);
		}

		public async Task<int> countDBRowsNonArchived()
		{
			// A NULL status counts as 'nepoznat' and so as not archived. SQLite's built-in lower()
			// folds only ASCII, so the Cyrillic value matches only when it is stored in lower
			// case.
			string sql = "select count (id) from cases where lower(ifnull(case_status, 'nepoznat')) not in ('arhiviran', 'архивиран') ";
			return await _dbConnection.ExecuteScalarAsync<int>(sql);
		}

		public async Task<int> countRadnjeDBRows()
		{
			try
			{
				// Before counting, every event dated before today is deleted; the yyyyMMdd text
				// compares in date order. The result is -1 after a logged failure.
				string sCurrDate = DateTime.Now.ToString(@"yyyyMMdd");
				string sql = string.Format("delete from Radnje where isoDate < '{0}'", sCurrDate);
				await _dbConnection.ExecuteAsync( sql );

				sql = "select count (id) from radnje";
				return await _dbConnection.ExecuteScalarAsync<int>( sql );
			}
			catch (Exception e)
			{
				await insert2MobiErr("cUtils.countRadnjeDBRows", "", string.Format("{0}", e.Message));
			}

			return -1;
		}


		public async Task<int> countDBRowsWithType(int pAccessType=-1)
		{
			// Only a positive pAccessType filters the count, so 0 and the default -1 both count
			// all cases, and access_type 0 cannot be counted alone.
			string sql = "select count (id) from cases";
			if (pAccessType > 0)
			{
				sql += string.Format(" where access_type = {0}", pAccessType);
			}

			return await _dbConnection.ExecuteScalarAsync<int>(sql);
		}

		public async Task<int> getList4Filter()
		{
			// Runs after getCaseList4Update or getCaseList4UpdateFromFilter. Each request gets its
			// ccn from Cases by case and phase, then goes either to _lstCasesToUpdateFiltered
			// (never downloaded, or no ccn) or to _lstCasesToFilter. The result is the size of
			// _lstCasesToFilter.
			_lstCasesToFilter.Clear();
			_lstCasesToUpdateFiltered.Clear();

			string selectQuery = "select ccn, case_id, phase_id from cases";
			var listRes = await _dbConnection.QueryAsync<CcnCasePhase>(selectQuery);

			// The loop runs backwards, so both output lists hold the requests in reverse order.
			for (int nIdx = _lstCasesToUpdate.Count - 1; nIdx >= 0; nIdx--)
			{
				var newCase = _lstCasesToUpdate[nIdx];
				newCase.ccn = listRes.Find(obj => obj.case_id == newCase.case_id && obj.phase_id == newCase.phase_id).ccn;

				// A case still carrying _blankDate has never been downloaded, so it skips
				// filtering.
				if (newCase.last_update_date.Equals(_blankDate))
				{
					_lstCasesToUpdateFiltered.Add(newCase);
				}
				else if (string.IsNullOrEmpty(newCase.ccn))
				{
					_lstCasesToUpdateFiltered.Add(newCase);
				}
				else
				{
					_lstCasesToFilter.Add(newCase);
				}
			}

			listRes.Clear();

			return _lstCasesToFilter.Count;
		}

		public async Task<int> getCaseList4UpdateFromFilter(string sWhere)
		{
			// sWhere is the inside of an IN list without parentheses, such as 'A','B'. Requests
			// are built as in getCaseList4Update.
			_lstCasesToUpdate.Clear();

			string sUsr = getAccUsername();
			string sPas = getAccPassword();
			var selectQuery = "select ccn, wacc, case_id, phase_id, prt_id, last_updated_date from cases";
			selectQuery += string.Format( " where ccn in ({0})", sWhere );

			var listRes = await _dbConnection.QueryAsync<tblCasesRow>(selectQuery);

			foreach (var dsc in listRes)
			{
				var newCase = new requestData();

				// A case with a wacc is requested by ccn and wacc without credentials; a case
				// without one is requested with the saved username and password and an empty ccn.
				newCase.username = dsc.wacc.Length > 0 ? "" : sUsr;
				newCase.password = dsc.wacc.Length > 0 ? "" : sPas;
				newCase.case_id = dsc.case_id;
				newCase.ccn = dsc.wacc.Length > 0 ? dsc.ccn : "";
				newCase.phase_id = dsc.phase_id;
				newCase.prt_id = dsc.prt_id;
				newCase.wacc = dsc.wacc;
				newCase.last_update_date = dsc.last_updated_date;

				_lstCasesToUpdate.Add(newCase);
			}

			return listRes.Count;
		}

		public async Task<int> getCaseList4Update(bool ExcludeArchived = false)
		{
			// Builds one request per case, optionally skipping archived ones, and returns the
			// number of cases read.
			_lstCasesToUpdate.Clear();

			string sUsr = getAccUsername();
			string sPas = getAccPassword();
			var selectQuery = "select ccn, wacc, case_id, phase_id, prt_id, last_updated_date from cases";
			if (ExcludeArchived)
			{
				selectQuery += " where lower(ifnull(case_status, 'nepoznat')) not in ('arhiviran', 'архивиран')";
			}

			var listRes = await _dbConnection.QueryAsync<tblCasesRow>(selectQuery);

			foreach (var dsc in listRes)
			{
				var newCase = new requestData();

				newCase.username = dsc.wacc.Length > 0 ? "" : sUsr;
				newCase.password = dsc.wacc.Length > 0 ? "" : sPas;
				newCase.case_id = dsc.case_id;
				newCase.ccn = dsc.wacc.Length > 0 ? dsc.ccn : "";
				newCase.phase_id = dsc.phase_id;
				newCase.prt_id = dsc.prt_id;
				newCase.wacc = dsc.wacc;
				newCase.last_update_date = dsc.last_updated_date;

				_lstCasesToUpdate.Add( newCase);
			}

			return listRes.Count;
		}

		public async Task<int> accJson2DB(string sJson)
		{
			// Syncs account cases with the server list in mark-and-sweep fashion: every account
			// case is flagged 0, each case in "predmeti" is inserted or flagged 1 again, and the
			// cases still at 0 are deleted. Each entry is an array of ccn, case_id and phase_id,
			// and new cases get the top-level "prts" value as prt_id.
			JObject obj = JObject.Parse(sJson);

			int nCount = 0;
			string sPrts = obj["prts"].ToString();
			JToken objCases = obj["predmeti"];

			// zanemari sve razlike dok se ne obradi cio json
			await updateDB_update_flag(0);

			// ccn, case_id, phase_id - taka granica je dodana s uzrona sto ima primjera da se predmeti razl studija vode pod istim ccn
			var listRes = await _dbConnection.QueryAsync<CcnCasePhase>("select ccn, case_id, phase_id from cases");
			// Both lookups are loaded once, so the loop checks existence in memory instead of
			// querying per case.
			var list2ndLine = await _dbConnection.QueryAsync<CcnCasePhase>("select ccn from SecLine");
			List<tblCasesRow> list2Insert = new List<tblCasesRow>();
			List<tblSecLineRow> list2ndRow2Insert = new List<tblSecLineRow>();
			String sUpdateSQL = "";

			foreach (var obj1 in objCases)
			{
				nCount++;

				string sCaseCcn = obj1[0].ToString();
				int nCaseId = Convert.ToInt32(obj1[1].ToString());
				int nCasePhase = Convert.ToInt32(obj1[2].ToString());
				bool bJsonExist;

				try {
					// Existing cases are matched by case and phase, which also finds cases added
					// by wacc2DB.
					bJsonExist = listRes.Exists( item => item.case_id == nCaseId && item.phase_id==nCasePhase);

					if (!bJsonExist)
					{
						var newCase = new tblCasesRow
						{
							ccn = sCaseCcn,
							case_id = nCaseId,
							phase_id = nCasePhase,
							access_type = 1,
							update_flag = 1,
							wacc = "",
							last_updated_date = _blankDate,
							last_local_updated_date = _blankDate,
							prt_id = sPrts,
							json = "",
							json_new = "",
							user_desc = ""
						};


						list2Insert.Add(newCase);
					}
					else
					{
						// Existing cases are collected as a quoted list, "'A','B',", and
						// re-flagged with one UPDATE after the loop.
						sUpdateSQL += string.Format("'{0}',", sCaseCcn);
					}

					bool bSecLineExist;
					bSecLineExist = list2ndLine.Exists(item => item.ccn == sCaseCcn);
					if (!bSecLineExist)
					{
						var newCase = new tblSecLineRow
						{
							ccn= sCaseCcn
						};
						list2ndRow2Insert.Add(newCase);
					}
				}
				catch (Exception e)
				{
					await insert2MobiErr("cUtils.accJson2DB exc", "", string.Format("{0} sJson: {1}", e.Message, sJson));
				}
			} // foreach



			list2ndLine.Clear();
			listRes.Clear();
			// New cases are inserted together; the true argument runs all inserts in one
			// transaction.
			await _dbConnection.InsertAllAsync(list2Insert, true);
			list2Insert.Clear();

			if (!string.IsNullOrEmpty(sUpdateSQL))
			{
				// TrimEnd drops the trailing comma, so "'A','B'," becomes "'A','B'". The re-flag
				// matches by ccn, although existence was checked by case and phase.
				sUpdateSQL = string.Format("update Cases set update_flag = 1 where ccn in ({0})", sUpdateSQL.TrimEnd(new Char[] { ',' }));
				await _dbConnection.ExecuteAsync(sUpdateSQL);
			}

			if (list2ndRow2Insert.Count > 0)
			{
				await _dbConnection.InsertAllAsync(list2ndRow2Insert, true);
				list2ndRow2Insert.Clear();
			}


			// delete when update flag is zero
			await deleteDB_update_flag_is_zero();

			// The count includes entries whose processing failed and was logged.
			return nCount;
		}

		public async Task<int> accJson2DB_old(string sJson)
		{
			// Same mark-and-sweep as accJson2DB, but each case and SecLine row is inserted or
			// updated one by one instead of in batches.
			JObject obj = JObject.Parse(sJson);
			int nCount = 0;
			string sPrts = obj["prts"].ToString();
			JToken objCases = obj["predmeti"];

			// zanemari sve razlike dok se ne obradi cio json
			await updateDB_update_flag( 0 );

			var listRes = await _dbConnection.QueryAsync<CasePhase>("select case_id, phase_id from cases");
			var list2ndLine = await _dbConnection.QueryAsync<CcnCasePhase>("select ccn from SecLine");

			// ccn, case_id, phase_id - taka granica je dodana s uzrona sto ima primjera da se predmeti razl studija vode pod istim ccn
			foreach (var obj1 in objCases)
			{
				nCount++;

				string sCaseCcn = obj1[0].ToString();
				int nCaseId = Convert.ToInt32(obj1[1].ToString());
				int nCasePhase = Convert.ToInt32(obj1[2].ToString());

				try
				{
					if (!listRes.Exists(item => item.case_id == nCaseId && item.phase_id == nCasePhase))
					{
						var newCase = new tblCasesRow
						{
							ccn = sCaseCcn,
							case_id = nCaseId,
							phase_id = nCasePhase,
							access_type = 1,
							update_flag = 1,
							wacc = "",
							last_updated_date = _blankDate,
							last_local_updated_date = _blankDate,
							prt_id = sPrts,
							json = "",
							json_new = "",
							user_desc = ""
						};


						await _dbConnection.InsertAsync(newCase).ConfigureAwait(false);
					}
					else
					{
						var caseRow = await _dbConnection.Table<tblCasesRow>().Where(v => v.case_id == nCaseId && v.phase_id == nCasePhase).FirstAsync();

						caseRow.update_flag = 1;

						int nCountUpdated = await _dbConnection.UpdateAsync(caseRow);
						if (nCountUpdated != 1)
						{
							await insert2MobiErr("cUtils.accJson2DB exc", "accJson2DB update error", string.Format("sJson: {0}", sJson));
						}
					}

					if (!list2ndLine.Exists(item => item.ccn == sCaseCcn))
					{
						var newRow = new tblSecLineRow
						{
							ccn = sCaseCcn
						};

						await _dbConnection.InsertAsync(newRow).ConfigureAwait(false);
					}
				}
				catch (Exception e)
				{
					await insert2MobiErr("cUtils.accJson2DB exc", "", string.Format("{0} sJson: {1}", e.Message, sJson));
				}
			} // for

			list2ndLine.Clear();
			listRes.Clear();

			await deleteDB_update_flag_is_zero();

			return nCount;
		}

		public async Task<int> wacc2DB(string sCcn, int nCaseId, int nPhaseId, string sPrts, string sWacc, string sDesc)
		{
			// An existing case/phase pair returns 1 and leaves the stored row untouched.
			var listRes = await _dbConnection.Table<tblCasesRow>().Where(v => v.case_id == nCaseId && v.phase_id == nPhaseId).CountAsync();
			if (listRes != 0)
			{
				return 1; // vec postoji
			}


			// dodaj single quote ako je jedan parametar
			if (sPrts.IndexOf("'", StringComparison.OrdinalIgnoreCase) == -1)
			{
				// A value without any quote is wrapped, so 12 becomes '12'; a value that already
				// contains a quote, such as a list 'a','b', is kept as it is.
				sPrts = string.Format("'{0}'", sPrts);
			}

			var newCase = new tblCasesRow
			{
				ccn = sCcn,
				case_id = nCaseId,
				phase_id = nPhaseId,
				access_type = 0,
				update_flag = 1,
				wacc = sWacc,
				last_updated_date = _blankDate,
				last_local_updated_date = _blankDate,
				prt_id = sPrts,
				json = "",
				json_new = "",
				user_desc = sDesc
			};


			await _dbConnection.InsertAsync(newCase).ConfigureAwait(false);

			// ubaci za 2ndline prikaz
			listRes = await _dbConnection.Table<tblSecLineRow>().Where(v => v.ccn.Equals(sCcn)).CountAsync();
			// A SecLine row with only the ccn is added when none exists, so the second-line
			// lookups find a row for the new case.
			if (listRes == 0)
			{
				var newRow = new tblSecLineRow
				{
					ccn = sCcn
				};

				await _dbConnection.InsertAsync(newRow).ConfigureAwait(false);
			}

			return 0;
		}

		public async Task<int> fileSysInsert(string pFileName)
		{
			// Records a downloaded document path so that fileSysClean can delete the file later.
			var newFile= new tblFileSysRow
			{
				sFileName = pFileName
			};

			await _dbConnection.InsertAsync(newFile).ConfigureAwait(false);

			return 0;
		}

		// clean from docs - delete docs file on local device
		public async Task<int> fileSysClean()
		{
			// For each recorded path the file is deleted if PCLStorage finds it, and the row is
			// removed even when the file is already gone. If an exception is logged, the row stays
			// for the next run. The result counts only the files actually deleted.
			int nCount = 0;
			string sql = "select sFileName from FileSys";

			var listRes = await _dbConnection.QueryAsync<tblFileSysRow>(sql);

			IFileSystem fileSystem = FileSystem.Current;

			foreach (tblFileSysRow listRow in listRes)
			{
				try
				{
					IFile fileToDelete = await fileSystem.GetFileFromPathAsync(listRow.sFileName);
					if (fileToDelete != null)
					{
						await fileToDelete.DeleteAsync();
						nCount++;
					}

					sql = "delete from FileSys where sFileName = ?";
					await _dbConnection.ExecuteAsync(sql, listRow.sFileName);
				}
				catch (Exception e)
				{
					await insert2MobiErr("cUtils.fileSysClean", listRow.sFileName, e.Message);
				}
			}

			return nCount;
		}

		public async Task<string> downloadDocLen(string sLink)
		{
			// Reads the document size before downloading and refuses when it exceeds the reported
			// free memory. It uses the credentials and ids in _params4Request, so getCaseParams
			// must have run for the case. A non-200 reply returns "" without a log entry.
			string sRet = "";
			string url = string.Format("{0}oGetDocLen", _sBaseUrl);


			long lFreeMem = DependencyService.Get<IFreeMemory>().GetFreeMemory();

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"p_usrn", _params4Request.username},
					{"p_pass", _params4Request.password},
					{"p_ccn", _params4Request.ccn },
					{"p_wacc", _params4Request.wacc},
					{"p_cph_cas_id", _params4Request.case_id.ToString()},
					{"p_cph_id", _params4Request.phase_id.ToString()},
					{"p_prts",  _params4Request.prt_id},
					{"p_doc_id", sLink}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutHttpsDownloadDocSec);
					DateTime _updateDateTimeStart = DateTime.Now;

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

						var sDocLen = ExtractStringBetweenTags(sRes, "doc_len");

						long lDocLen = 0;
						Int64.TryParse(sDocLen, out lDocLen);
						// Integer division truncates: 3,670,016 bytes gives 3584 KB and then 3 MB,
						// and any document under 1 MB counts as 0. An unparsable length also gives
						// 0, so the download proceeds.
						lDocLen = lDocLen / 1024 / 1024; // MB

						if (lDocLen > lFreeMem)
						{
							return string.Format("{0}\n{1}: {2} MB\n{3}: {4} MB", translateString("Ovaj uređaj ne posjeduje dovoljno memorije za prikaz dokumenta."),
								  translateString("Veličina dokumenta"), lDocLen, translateString("Raspoloživa memorija"), lFreeMem);
						}

						return await downloadDoc(sLink);
					}

				}
				catch (Exception e)
				{
					// "A task was canceled." is the message HttpClient gives on timeout; it is
					// returned to the caller but not logged.
					if (!e.Message.Equals("A task was canceled.", StringComparison.OrdinalIgnoreCase ) )
					{
						await insert2MobiErr("cUtils.downloadDocLen", sLink, e.Message);
					}
					return e.Message;
				}
			}

			return sRet;
		}


		public async Task<string> downloadDoc(string sLink)
		{
			// The form keys differ from those of oGetDocLen (no p_ prefix) although the values
			// come from the same _params4Request. The reply carries the file name in <filename>
			// and the file as base64 in <doc_blob>.
			string sRet = "";
			var url = string.Format("{0}oGetDoc", _sBaseUrl);

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"usrnme", _params4Request.username},
					{"pass", _params4Request.password},
					{"ccn", _params4Request.ccn },
					{"wacc", _params4Request.wacc},
					{"case_id", _params4Request.case_id.ToString()},
					{"phase_id", _params4Request.phase_id.ToString()},
					{"prt", _params4Request.prt_id},
					{"doc_id", sLink}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutHttpsDownloadDocSec);

					DateTime _updateDateTimeStart = DateTime.Now;

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

						// docFileName keeps only the last path segment of the server's name, and
						// the file goes under the platform document folder.
						var sFileName = docFileName(ExtractStringBetweenTags(sRes, "filename"));
						var docFolder = DependencyService.Get<IGetDocFolder>().getFolder4Doc();
						sFileName = string.Format("{0}/{1}", docFolder, sFileName);

						string sByteArrFile = ExtractStringBetweenTags(sRes, "doc_blob");
						byte[] byteArrFile = Convert.FromBase64String(sByteArrFile);

						// The path is recorded before ShowDoc receives the bytes and the path, so
						// fileSysClean can delete whatever ends up there.
						await fileSysInsert(sFileName);

						TimeSpan ts = DateTime.Now - _updateDateTimeStart;
						string sTxt = "? kb/sec";
						// Speed is bytes/1024/seconds with one decimal: 512,000 bytes in 2 s gives
						// "250.0 kb/sec" and "Size: 500 kb". Zero elapsed time keeps "? kb/sec".
						if (ts.TotalSeconds > 0)
						{
							sTxt = string.Format("{0:#####0.0} kb/sec", (byteArrFile.GetLength(0) / 1024.0 / ts.TotalSeconds));
						}
						string sComment = string.Format("Size: {0} kb [{1}]", byteArrFile.GetLength(0) / 1024, sTxt);
						await sendUpdateStatistic("Download doc", sComment, _updateDateTimeStart);

						sRet = cViewCaseDoc._viewCaseDoc.ShowDoc(byteArrFile, sFileName);
					}
				}
				catch (Exception e)
				{
					// Messages starting with "Could not find a part of the path" are returned but
					// not logged; every other failure, including invalid base64, is logged with
					// its inner message.
					if(!e.Message.StartsWith("Could not find a part of the path", StringComparison.OrdinalIgnoreCase))
					{
						string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
						await insert2MobiErr("cUtils.downloadDoc", sLink, string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));
					}

					return e.Message;
				}
			}

			return sRet;
		}






		private static string docFileName(string sName)
		{
			// Keeps the text after the last '/' or '\', so "a/b\c.pdf" gives "c.pdf"; with no
			// separator the -1 + 1 start keeps the whole name. "." and ".." give "".
			string s = sName.Substring(sName.LastIndexOfAny(new Char[] { '/', '\\' }) + 1);
			if (s == "." || s == "..")
				return "";
			return s;
		}

		public string ExtractStringBetweenTags(string s, string tag)
		{
			int nPos;
			int nPosEnd;

			// Takes the text between the first <tag> and the first </tag> after it:
			// "<rowcount>3</rowcount>" gives "3". A missing opening or closing tag gives "".
			string tag1 = "<" + tag + ">";
			nPos = s.IndexOf(tag1, StringComparison.CurrentCulture);
			if (nPos == -1)
				return "";

			nPos += tag1.Length;

			string tag2 = "</" + tag + ">";
			nPosEnd = s.IndexOf(tag2, nPos, StringComparison.CurrentCulture);
			if (nPosEnd == -1 || nPos == -1 )
				return "";

			return s.Substring(nPos, nPosEnd - nPos);
		}


		public async Task<string> accVerification(string user, string pass)
		{
			// Three outcomes: a non-empty <json> is stored through accJson2DB and returned; an
			// empty one is logged and "" is returned; a non-200 reply or any exception, including
			// one from accJson2DB, gives "-1".
			var url = string.Format("{0}oGetAccountCases", _sBaseUrl);

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{ "usrnme", user },
					{ "pass", pass },
					{"p_nadimak", "" },
					{"p_client_info", _version }
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutHttpsVerifyAcc);

					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

						// The case list is written to the database before the JSON is returned, so
						// callers see the local tables already in sync.
						var sJson = ExtractStringBetweenTags(sRes, "json");
						if (sJson.Length > 0) {
							await accJson2DB(sJson);
							return sJson;
						}

						await insert2MobiErr("cUtils.accVerification json error", string.Format("params: User={0}", user), string.Format("rsJson = {0}", sJson));
						return "";
					}
					else
					{
						await insert2MobiErr("cUtils.accVerification http", string.Format("params: User={0}", user), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return "-1";
					}
				}
				catch (Exception e)
				{
					await insert2MobiErr("cUtils.accVerification exc", string.Format("params: User={0}", user), e.Message);
					return "-1";
				}
			}
		}

		public async Task<string> getInstallId()
		{
			// Returns the text inside <json> of the reply, "" when that tag is missing, and "?"
			// after an HTTP failure or exception.
			var url = string.Format("{0}oGetInstallID", _sBaseUrl);
			string sRes = "?";

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"p_client_info", _version }
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutSec);


					var response = await client.PostAsync(url, content);
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{
						var sRes1 = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						try
						{
							sRes = ExtractStringBetweenTags(sRes1, "json");
						}
						catch (Exception)
						{
							return "?";
						}
					}
					else
					{
						await insert2MobiErr("cUtils.getInstallId http", string.Format("params: client info={0}", _version), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
						return "?";
					}
				}
				catch (Exception e)
				{
					string sInnMsg = (e.InnerException == null || string.IsNullOrEmpty(e.InnerException.Message)) ? "" : e.InnerException.Message;
					await insert2MobiErr("cUtils.getInstallId exc", string.Format("params: client={0}", _version), string.Format("Msg: {0}, InnerMsg: {1}", e.Message, sInnMsg));

					return "?";
				}
			}
			return sRes;
		}

		public string translateString(string sIn)
		{
			// Looks the key up in the shared _lstLang ignoring case; a key with no entry comes
			// back unchanged, so "Sud" without a Lang row returns "Sud".
			string sRes = sIn;

			if (_lstLang.Exists(obj => obj.lang.Equals(sIn, StringComparison.OrdinalIgnoreCase)))
			{
				sRes = _lstLang.Find(obj => obj.lang.Equals(sIn, StringComparison.OrdinalIgnoreCase)).txt;
			}

			if( _lstLang.Count == 0 )
			{
				return sIn;
			}

			return sRes;
		}

		public string translate2Cyrillyc(string sIn )
		{
			// slat and scir are parallel: each Latin letter at index i maps to the Cyrillic letter
			// at the same index. j is not in the table, so "lj", "nj" and "dž" come out half
			// converted and are finished by the digraph step below.
			string slat = "bcčćdđfghiklmnprsštuvzžBCČĆDĐFGHILMNPRSŠTUVZŽ";
			string scir = "бцчћдђфгхиклмнпрсштувзжБЦЧЋДЂФГХИЛМНПРСШТУВЗЖ";

			if (string.IsNullOrEmpty(sIn))
				return sIn;

			string sRes = sIn;

			// osnovno za filter
			if ( _selectedLangId == "S" ||  _selectedLangId == "C")
			{
				// The "S" and "C" language ids both get this wording change; only "C" continues on
				// to transliteration, and every other id returns the input unchanged.
				sRes = sRes.Replace("Općinsk", "Opštinsk");
				sRes = sRes.Replace("općinsk", "opštinsk");
				sRes = sRes.Replace("OPĆINSK", "OPŠTINSK");
			}

			if (_selectedLangId != "C")
			{
				return sRes;
			}

			// No Cyrillic output letter appears in slat, so later replacements never re-map
			// earlier output and the order within the loop does not matter.
			for (int nIdx = 0; nIdx < slat.Length; nIdx++)
			{
				sRes = sRes.Replace(slat[nIdx], scir[nIdx]);
			}

			// ecxprets for dzije for njihovo pravopisno
			sRes = sRes.Replace("лj", "љ");
			// This step must follow the letter pass because it matches that pass's mixed output:
			// "Lj" becomes "Лj" and then "Љ", and "Dž" becomes "Дж" and then "Џ".
			sRes = sRes.Replace("Лj", "Љ");
			sRes = sRes.Replace("ЛJ", "Љ");

			sRes = sRes.Replace("нj", "њ");
			sRes = sRes.Replace("Нj", "Њ");
			sRes = sRes.Replace("НJ", "Њ");

			sRes = sRes.Replace("дж", "џ");
			sRes = sRes.Replace("Дж", "Џ");
			sRes = sRes.Replace("ДЖ", "Џ");

			return sRes;
		}

		public string translate2Latin(string sIn)
		{
			// sLat and sCyrl are parallel tables read from Cyrillic to Latin by index. The whole
			// text is transliterated for every language, which lets the search methods compare
			// Latin text only.
			string sLat = "bcčćdđfghiklmnprsštuvzžBCČĆDĐFGHILMNPRSŠTUVZŽaejoAEJKO";
			string sCyrl = "бцчћдђфгхиклмнпрсштувзжБЦЧЋДЂФГХИЛМНПРСШТУВЗЖаејоАЕЈКО";

			if (string.IsNullOrEmpty(sIn))
				return sIn;

			string sRes = sIn;

			// Only the "B" and "H" language ids get this wording change before the letter mapping.
			if (_selectedLangId == "B" || _selectedLangId == "H")
			{
				sRes = sRes.Replace("Opštinsk", "Općinsk");
				sRes = sRes.Replace("opštinsk", "općinsk");
				sRes = sRes.Replace("OPŠTINSK", "OPĆINSK");
			}

			for (int nIdx = 0; nIdx < sLat.Length; nIdx++)
			{
				sRes = sRes.Replace(sCyrl[nIdx], sLat[nIdx]);
			}

			// Single Cyrillic letters that stand for two Latin letters are expanded after the
			// per-letter pass: "Џ" becomes "DŽ" and "њ" becomes "nj".
			sRes = sRes.Replace("љ", "lj");
			sRes = sRes.Replace("Љ", "LJ");

			sRes = sRes.Replace("њ", "nj");
			sRes = sRes.Replace("Њ", "NJ");
			sRes = sRes.Replace("НJ", "Њ" );

			sRes = sRes.Replace("џ", "dž");
			sRes = sRes.Replace("Џ", "DŽ");

			return sRes;
		}



		public string getLanguageCode()
		{
			// The code is read from the app properties on each call; with no stored value the
			// default "B" is used.
			if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Language"))
			{
				return Xamarin.Forms.Application.Current.Properties["Language"].ToString();
			}
			else
			{
				return "B"; // bosanski
			}
		}

		public async Task<int> setLanguageCode(char sLCode)
		{
			// The char is stored as a one-letter string and saved at once so it persists across
			// restarts.
			Xamarin.Forms.Application.Current.Properties["Language"] = sLCode.ToString();
			await Xamarin.Forms.Application.Current.SavePropertiesAsync();
			return 0;
		}

		public string getAccUsername()
		{
			// Credentials are read from the app properties, and an absent key gives "".
			// getCaseParams and getCaseList4Update use an empty username for wacc-only cases.
			if (Xamarin.Forms.Application.Current.Properties.ContainsKey("AccUsername"))
			{
				return Xamarin.Forms.Application.Current.Properties["AccUsername"].ToString();
			}
			else
			{
				return "";
			}
		}

		public string getAccPassword()
		{
			if (Xamarin.Forms.Application.Current.Properties.ContainsKey("AccPassword"))
			{
				return Xamarin.Forms.Application.Current.Properties["AccPassword"].ToString();
			}
			else
			{
				return "";
			}
		}

		public void delAccProperties()
		{
			// Both keys are removed from the in-memory properties; unlike the setters here, no
			// SavePropertiesAsync call follows.
			if (Xamarin.Forms.Application.Current.Properties.ContainsKey("AccUsername"))
			{
				Xamarin.Forms.Application.Current.Properties.Remove("AccUsername");
			}

			if (Xamarin.Forms.Application.Current.Properties.ContainsKey("AccPassword"))
			{
				Xamarin.Forms.Application.Current.Properties.Remove("AccPassword");
			}

		}

		public string get2ndLineField()
		{
			// Returns the chosen second-line field key, or "" when none is chosen.
			if (Xamarin.Forms.Application.Current.Properties.ContainsKey("2ndLine"))
			{
				return Xamarin.Forms.Application.Current.Properties["2ndLine"].ToString();
			}
			else
			{
				return "";
			}
		}

		public string get2ndLineSection(string pField)
		{
			// BEGIN_DATE, SUD and CTP_NAME are read from "osnovni", as updateDBFromJson does;
			// every other non-empty field is looked up in "stranke", and an empty field gives "".
			if (pField.Length == 0)
				return "";

			if (pField.Equals("BEGIN_DATE") || pField.Equals("SUD") || pField.Equals("CTP_NAME"))
			{
				return "osnovni";
			}

			return "stranke";
		}

		public async Task<int> set2ndLineField(string sLine)
		{
			Xamarin.Forms.Application.Current.Properties["2ndLine"] = sLine;
			await Xamarin.Forms.Application.Current.SavePropertiesAsync();
			return 0;
		}


		public async Task<string> insert2MobiErr(string pSource, string pParams, string pDesc)
		{
			// Sends one error record with the app version and the saved username. The reply is
			// ignored, so "0" only means the post completed; any exception gives "-1" and is not
			// rethrown, which lets the catch blocks throughout the class await it.
			var url = string.Format("{0}oInsertMobiError", _sBaseUrl);

			// Descriptions are cut to their first 4000 characters, so a 5000-character text sends
			// characters 0 to 3999.
			if (pDesc.Length > 4000)
			{
				pDesc = pDesc.Substring(0, 4000);
			}

			string sUsr = getAccUsername();

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{"p_app_info", _version },
					{"p_who", sUsr},
					{"p_source", pSource},
					{"p_params", pParams},
					{"p_description", pDesc}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutHttpsSendErrDataSec);
					var cancellationToken = new System.Threading.CancellationTokenSource().Token;
					var response = await client.PostAsync(url, content, cancellationToken);

					return "0";
				}
				catch (Exception)
				{
					return "-1";
				}
			}
		}


		async Task<int> sendUpdateStatistic(string pAction, string pComment, DateTime _updateDateTimeStartLocal)
		{
			// The elapsed time runs from the caller's start moment up to now and is sent in
			// seconds with three decimals in invariant culture: 0.4 s becomes "0.400".
			TimeSpan ts = DateTime.Now - _updateDateTimeStartLocal;
			string sComments = pComment;
			string sUser = getAccUsername();
			string sParams = string.Format("Username: {0}", sUser);
			// Without a saved username the record says "wacc only"; a failed post is reported
			// through insert2MobiErr, and the result is always 0.
			if (sUser.Length == 0)
				sParams = "wacc only";

			var url = string.Format("{0}oInsertMobiLog", _sBaseUrl);

			using (var client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{ "p_client_info", _version }, 
					{ "p_action", pAction},
					{ "p_result", ts.TotalSeconds.ToString("#0.000", CultureInfo.InvariantCulture)},
					{ "p_params", sParams},
					{ "p_comments", sComments}
				};

				var content = new FormUrlEncodedContent(values);
				content.Headers.Add("Application", "json");

				try
				{
					client.Timeout = TimeSpan.FromSeconds(_timeoutHttpsSendStatSec);
					var cancellationToken = new System.Threading.CancellationTokenSource().Token;

					await client.PostAsync(url, content, cancellationToken);
				}
				catch (Exception e)
				{
					await insert2MobiErr("pageCase.sendUpdateStatistic", "", e.Message);
				}
			}

			return 0;
		}


	}
}

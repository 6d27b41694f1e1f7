/*
 * Holds the app's shared static settings and the data shapes other code reads and writes. The
 * constructor fills in a platform-dependent font size, and every other field is static with an
 * initializer: the API base URL, version strings, colours, timeouts, section names and icon names.
 * Nested classes give plain property bags for JSON and request data, and the classes marked with
 * SQLite attributes define the local tables. cLangConverter reads the shared language list
 * `_lstLang`. pageEditAccount reads `_sApiUrl`, `_version` and `_timeoutHttpsVerifyAcc` when it
 * builds its account request.
 */
using System;
using System.Collections.Generic;
namespace PelroLin
{
	public class cConstants
	{
		/// <summary>
		/// Assigns a static field from an instance constructor, so AccNoOfCasesFontSize is set only
		/// after some `cConstants` is created; on platforms other than iOS and Android it keeps its
		/// default 0.
		/// </summary>
		public cConstants ()
		{
			switch (Xamarin.Forms.Device.RuntimePlatform) {
			case Xamarin.Forms.Device.iOS:
				AccNoOfCasesFontSize = Xamarin.Forms.Device.GetNamedSize 
								(Xamarin.Forms.NamedSize.Large, 
									typeof(Xamarin.Forms.Label));
				break;
			case Xamarin.Forms.Device.Android:
				AccNoOfCasesFontSize = Xamarin.Forms.Device.GetNamedSize 
								(Xamarin.Forms.NamedSize.Medium, 
									typeof(Xamarin.Forms.Label));
				break;
			}
		}

		public static long _lAndroidCalExpectedId;
		public static double AccNoOfCasesFontSize;

		public static string _versionNo = "3.0.0";
		/// <summary>
		/// Starts empty; pageEditAccount sends whatever value it holds at request time as
		/// `p_client_info`.
		/// </summary>
		public static string _version = "";

		public static string _selectedLangId = "B";

		// The court's services URL; the PELROLIN_API_URL environment variable points the app at another server.
		public static string _sApiUrl = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELROLIN_API_URL"))
			? "https://api.courts.example/services/api/" : Environment.GetEnvironmentVariable("PELROLIN_API_URL");

		public class structJsonData
		{
			public string json_new { get; set; }
			public string last_updated_date { get; set; }
		}

		public class strucLanguage
		{
			public string lang { get; set; }
			public string txt { get; set; }
		}
		/// <summary>
		/// Lookup table used by cLangConverter, which matches on `lang` and returns `txt`; with
		/// duplicate `lang` values the first entry wins, and an empty list makes the converter
		/// return its parameter unchanged.
		/// </summary>
		public static List<strucLanguage> _lstLang = new 
			List<strucLanguage>();

		public class strucSectionData
		{
			public string title { get; set; }
			public string value { get; set; }
			public string key { get; set; }
			public string id { get; set; }
		}

		public class strucCasesOverwiev
		{
			public string ccn { get; set; }
			public string user_desc { get; set; }
			public bool updated { get; set; }
			public string json_new { get; set; }
			public string moreImage { get; set; }
			public string pushImage { get; set; }
		}

		public class strucRadnjeOverwiev
		{
			public string ccn { get; set; }
			public string secondLine { get; set; }
			public DateTime datum { get; set; }
			public string datumTxt { get; set; }
			public string txt { get; set; }
		}

		/// <summary>
		/// Carries the same `ccn` and `user_desc` as strucCasesOverwiev, but holds `updated` as a
		/// string and adds an int `push` instead of the image and JSON fields.
		/// </summary>
		public class strucCasesOverwievQuery
		{
			public string ccn { get; set; }
			public string user_desc { get; set; }
			public string updated { get; set; }
			public int push { get; set; }
		}

		public class requestData
		{
			public string username { get; set; }
			public string password { get; set; }
			public string ccn { get; set; }
			public string wacc { get; set; }
			public int case_id { get; set; }
			public int phase_id { get; set; }
			public string prt_id { get; set; }
			public string last_update_date { get; set; }
		}

		public class jsonSection
		{
			public string p { get; set; }
			public string t { get; set; }
			public string v { get; set; }
		}

		/// <summary>
		/// A grid row holds both a plain `Value` and a FormattedString, so a cell can show either
		/// plain or styled text.
		/// </summary>
		public class gridSimpleDataRow
		{
			public string Title { get; set; }
			public Xamarin.Forms.FormattedString formatedTxt { get; set; }
			public string Value { get; set; }
		}

		public class CcnCasePhase
		{
			public string ccn { get; set; }
			public int case_id { get; set; }
			public int phase_id { get; set; }
		}

		public class CasePhase
		{
			public int case_id { get; set; }
			public int phase_id { get; set; }
		}
			
	
		public static string _deviceInstallId = "?";

		public static bool _bSendStat4ShowAll = true;

		public static Xamarin.Forms.Color _colorAppBlue = 
			Xamarin.Forms.Color.FromHex ("#272F7D");
		/// <summary>
		/// These three ints repeat `_colorAppBlue` channel by channel (hex 27, 2F, 7D give 39, 47,
		/// 125), so a colour change must update them as well.
		/// </summary>
		public static int _nColorAppBlueR = 39;
		public static int _nColorAppBlueG = 47;
		public static int _nColorAppBlueB = 125;

		public static Xamarin.Forms.Color _colorAppTurquoise = 
			Xamarin.Forms.Color.FromHex ("#45BCC7");

		public static Xamarin.Forms.Color _colorAppYellow =
			Xamarin.Forms.Color.FromHex ("#F7D000");

		public static Xamarin.Forms.Color _colorAppRed = 
			Xamarin.Forms.Color.FromHex ("#F04328");

		public static Xamarin.Forms.Color _colorAppGrayTxt = 
			Xamarin.Forms.Color.FromHex ("#9E9E9E");
		/// <summary>
		/// A single int is enough because `#9E9E9E` has equal channels, each hex 9E, which is 158.
		/// </summary>
		public static int _nColorAppGrayTxtRGB = 158;

		public static string _sIconSize = "10";
		public static string _sFontSize = "10";
		public static int _nIconSizeInCaseForm = 32;

		public static string _sArchivedNow = "JustArchived";
		public static string _blankDate = "110101010101";

		public static DateTime _errorDateTime = 
			new DateTime(2001, 1, 1, 12, 0, 0);

		public static string _alternativeTxtInCasesList = "CTP_NAME";
		public static string _alternativeTxtInCasesListSection = "osnovni";

		/// <summary>
		/// Seven section names; `_alternativeTxtInCasesListSection` names the first of them,
		/// "osnovni".
		/// </summary>
		public static string[] _saSectionsJson = 
			new string[]{ "osnovni", 
							"stranke", 
							"radnje", 
							"dokumenti",
							"statusi",
							"pravni_osnovi",
							"mjere"
			};

		#region "Timeouts"

		/// <summary>
		/// `_timeoutHttpsVerifyAcc` is passed to TimeSpan.FromSeconds in pageEditAccount, so its
		/// 500 means 500 seconds; the unit of each other value depends on the code that reads it.
		/// </summary>
		public static int _timeoutSec = 15;
		public static int _timeoutSecCaseUpdate = 25;
		public static int _timeoutSecCaseFilter = 60000;
		public static int _timeoutGetAccountCases = 450;

		public static int _timeoutHttpsDownloadDocSec = 600;

		public static int _timeoutHttpsVerifyAcc = 500;
		public static int _timeoutHttpsVerifyWacc = 15;
		public static int _timeoutHttpsDecodeWacc = 15;
		public static int _timeoutHttpsCasePhase2CCN= 15;
		public static int _timeoutHttpsSendErrDataSec = 15;
		public static int _timeoutHttpsSendStatSec = 15;
		public static int _timeoutHttpGetAllDocsSec = 600;
		public static int _timeoutHttpsAllEventsSec = 600;
		public static int _timeoutHttpsAllPartiesSec = 600;
		public static int _timeoutHttpsCaseUpdateSec = 30;
		public static int _timeoutHttpsGetLangSec = 60;
		#endregion

		#region "tblCasesColumns"

		/// <summary>
		/// Maps to table "Cases" with an auto-increment key and indexes on ccn, case_id, phase_id
		/// and case_status; `json` and `json_new` are NotNull, so every insert must supply both
		/// strings.
		/// </summary>
		[SQLite.Table("Cases")]
		public class tblCasesRow
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			[SQLite.Indexed]
			public string ccn { get; set; }

			[SQLite.Indexed]
			public int case_id { get; set; }

			[SQLite.Indexed]
			public int phase_id { get; set; }

			[SQLite.MaxLength(20), SQLite.Indexed]
			public string case_status { get; set; }

			public int access_type { get; set; }

			public int update_flag { get; set; }

			[SQLite.MaxLength(20)]
			public string last_updated_date { get; set; }

			[SQLite.MaxLength(20)]
			public string last_local_updated_date { get; set; }

			public string update_status { get; set; }

			public string wacc { get; set; }

			public DateTime wacc_end_date { get; set; }

			public string prt_id { get; set; }

			public string user_desc { get; set; }

			[SQLite.NotNull]
			public string json { get; set; }

			[SQLite.NotNull]
			public string json_new { get; set; }

			public string wildcard { get; set; }
		}

		#endregion

		#region "tblLangColumns"

		/// <summary>
		/// Table "Lang" stores language entries with the same lang/txt pair as strucLanguage,
		/// indexed by lang.
		/// </summary>
		[SQLite.Table("Lang")]
		public class tblLangRow
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			[SQLite.Indexed]
			public string lang { get; set; }

			public string txt { get; set; }
		}

		#endregion

		#region "tblSecLineColumns"

		/// <summary>
		/// Table "SecLine" keeps per-ccn text columns, indexed by ccn.
		/// </summary>
		[SQLite.Table("SecLine")]
		public class tblSecLineRow
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			[SQLite.Indexed]
			public string ccn { get; set; }

			public string vrsta { get; set; }

			public string datum_pocetka { get; set; }

			public string sud { get; set; }

			public string sudija { get; set; }

			public string tuzilac { get; set; }

			public string tuzeni { get; set; }
		}

		#endregion

		#region "tblFileSys"

		[SQLite.Table("FileSys")]
		public class tblFileSysRow
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			public string sFileName { get; set; }
		}

		#endregion

		#region "tblCalendar"

		/// <summary>
		/// Table "Calendar" links a `cms_event_id`, which is indexed, to two calendar-side ids.
		/// </summary>
		[SQLite.Table("Calendar")]
		public class tblCalendar
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			[SQLite.Indexed]
			public string cms_event_id { get; set; }

			public string calendar_event_id { get; set; }

			public string calendar_extevent_id {get;set;}
		}

		#endregion

		#region "tblRadnje"

		/// <summary>
		/// Table "Radnje" stores a DateTime and an ISO date string for each row; the string column,
		/// not the DateTime, carries the index.
		/// </summary>
		[SQLite.Table("Radnje")]
		public class tblRadnje
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			[SQLite.Indexed]
			public string ccn { get; set; }

			public DateTime datum { get; set; }

			[SQLite.Indexed]
			public string isoDate { get; set; }

			public string txt { get; set; }
		}

		#endregion

		#region "tblSystemVar"

		/// <summary>
		/// Table "SystemVar" stores name/value string pairs, with lookups indexed on name.
		/// </summary>
		[SQLite.Table("SystemVar")]
		public class tblSystemVar
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			[SQLite.Indexed]
			public string name { get; set; }

			public string value { get; set; }
		}

		#endregion

		#region "tblPushNote"

		/// <summary>
		/// Table "PushNote" holds case and phase ids with two boolean flags; only case_id is
		/// indexed.
		/// </summary>
		[SQLite.Table("PushNote")]
		public class tblPushNote
		{
			[SQLite.PrimaryKey, SQLite.AutoIncrement]
			public int Id { get; set; }

			[SQLite.Indexed]
			public int case_id { get; set; }

			public int phase_id { get; set; }

			public string ccn { get; set; }

			public bool toDelete { get; set; }

			public bool toUpdate { get; set; }
		}

		#endregion

		#region "New and Updated predmeti flags"

		public static Xamarin.Forms.Color _caseCellBackColor = 
			Xamarin.Forms.Color.Transparent;

		public static Xamarin.Forms.Color _caseCellBackColorUpdated = 
			Xamarin.Forms.Color.LightGreen;

		public static Xamarin.Forms.Color _caseCellDataBackColorUpdated = 
			Xamarin.Forms.Color.FromRgb (240, 230, 140);

		public static Xamarin.Forms.Color _caseCellBackColorSearched = 
			Xamarin.Forms.Color.LightYellow;

		/// <summary>
		/// Same hex as `_colorAppRed`.
		/// </summary>
		public static Xamarin.Forms.Color _caseCellBackColorNotUpdated = 
			Xamarin.Forms.Color.FromHex ("#F04328"); //red

		public static Xamarin.Forms.Color _caseCellTxtColor = Xamarin.Forms.Color.Black;
		public static Xamarin.Forms.Color _caseCellTxtColorLink = Xamarin.Forms.Color.DarkBlue;

		#endregion

		#region "Predmet Calendar infrastructure"

		public static bool _bExcludeArchivedCases = false;

		/// <summary>
		/// Icon file names for the calendar marker in its empty and marked states.
		/// </summary>
		public static string _sCalendarEmpty = "iconCalendar.png";

		public static string _sCalendarMarked = "iconCalendarDone.png";

		public static string _sAndCalKey = "";

		#endregion

		#region "Error handling"

		public static string _sErrorNoSDCard = "sdcarderror";

		#endregion

	}
}

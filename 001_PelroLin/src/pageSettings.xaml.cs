/*
 * Builds the settings page, where the user picks the UI language and the second line shown in the
 * case list, and opens the account and single-case editors. The constructor fills both pickers,
 * and OnAppearing rebuilds the two-group list: account first, then an "add case" row followed by
 * the stored cases. A language change posts to the API for a new UI language pack, stores it in
 * the database and reloads it; updateLanguage then re-translates every visible text. If the
 * download fails, the previous language and picker position are restored.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using PelroLin.Persistence;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.IO;
using static PelroLin.cConstants;

namespace PelroLin
{
	/// <summary>
	/// ContentProperty lets XAML give the resource id as the element's content instead of as a
	/// named attribute.
	/// </summary>
	[ContentProperty("ResourceId")]
	public class EmbeddedImage : IMarkupExtension
	{
		public string ResourceId { get; set;}

		/// <summary>
		/// Resolves the image from an embedded assembly resource; an empty or null id yields no
		/// image rather than an exception.
		/// </summary>
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			if (string.IsNullOrEmpty(ResourceId))
			{
				return null;
			}

			return ImageSource.FromResource (ResourceId);
		}
	}

	public class classCaseList2ndLine
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}

	public class classLanguageList
	{
		public char Id { get; set; }
		public string Name { get; set; }
	}

	public partial class pageSettings : ContentPage
	{
		/// <summary>
		/// _listSettings always holds two groups after OnAppearing: index 0 is the account row,
		/// index 1 is the "add case" row followed by one row per stored case.
		/// </summary>
		cUtils _mUtils = new cUtils ();
		IList<classLanguageList> _lLanguage;
		string _sNewLangCode;
		List<groupSettings> _listSettings = new List<groupSettings>();
		string _sAddNewAccTitle = "";
		IList<classCaseList2ndLine> _l2ndLine;
		/// <summary>
		/// Cleared the first time Handle_LanguageIndexChanged reaches its end, so that pass does
		/// not call updateLanguage; later passes do.
		/// </summary>
		bool _bIsInit = true;

		public pageSettings()
		{
			InitializeComponent();
			_sAddNewAccTitle = _mUtils.translateString ("dodajte novi korisnički račun").ToUpper ();
			_lLanguage = getLangList ();
			foreach (var item in _lLanguage) {
				pickLanguage.Items.Add (item.Name);
			}
			_sNewLangCode = _selectedLangId;
			_sNewLangCode = _mUtils.getLanguageCode ();

			// The stored code's first character selects the display name, e.g. "H" gives
			// "HRVATSKI", which matches an entry added to the picker just above.
			pickLanguage.SelectedItem = getLanguageFromId (_sNewLangCode [0]);
			// On iOS the picker reports a change only when the user finishes, so scrolling through
			// languages does not start one download per item.
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Picker.SetUpdateMode (pickLanguage.On<iOS> (), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UpdateMode.WhenFinished);

			_l2ndLine = get2ndLineList ();
			foreach (var item in _l2ndLine) {
				pickCaseList2ndLine.Items.Add (item.Name);
			}
			_alternativeTxtInCasesList = _mUtils.get2ndLineField();
			_alternativeTxtInCasesListSection= _mUtils.get2ndLineSection(_alternativeTxtInCasesList);
			// The stored field key is turned back into the translated, upper-cased label so it
			// matches one of the picker items added above.
			pickCaseList2ndLine.SelectedItem = get2ndLineTFieldToText (_alternativeTxtInCasesList);

			NavigationPage.SetHasBackButton (this, true);
		}

		protected async override void OnAppearing()
		{
			base.OnAppearing ();
			DependencyService.Get<IOrientation> ().setPortraitOrientation ();
			App.nav.CurrentPage.Title = _mUtils.translateString ("Postavke").ToUpper ();
			((NavigationPage)Application.Current.MainPage).BarBackgroundColor = cConstants._colorAppBlue;
			((NavigationPage)Application.Current.MainPage).BarTextColor = Color.White;

			// An empty username turns the account row into the "add new account" entry.
			string username = _mUtils.getAccUsername ();
			if (username.Length == 0)
				username = _sAddNewAccTitle;

			if (username != null) {
				_listSettings = new List<groupSettings>() {
					new groupSettings (_mUtils.translateString ("Korisnički račun").ToUpper(), "") { new classSettings () { Title = username, txtColor = Color.Navy } },
					new groupSettings (_mUtils.translateString ("Pojedinačni sudski predmeti").ToUpper(), "") { new classSettings () { Title = _mUtils.translateString("dodajte novi sudski predmet").ToUpper(), txtColor = Color.Navy } }
					};
			}
			// Cases are appended after the "add case" row, so that row stays at index 0 of group
			// 1, which Handle_ItemSelected relies on.
			await AddSingleCases ();
			// Clearing ItemsSource before reassigning it makes the list view rebind to the rebuilt
			// groups.
			listView.ItemsSource = null;
			listView.ItemsSource = _listSettings;
			updateLanguage ();
		}

		async void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			// Setting SelectedItem to null below raises this event again; this check ends that
			// second call.
			if (e.SelectedItem == null)
				return;
			classSettings pItem = e.SelectedItem as classSettings;
			var pIndex = _listSettings [0].IndexOf (pItem);
			listView.SelectedItem = null;
			if (pIndex != -1) {
				string username = _mUtils.getAccUsername ();
				string password = _mUtils.getAccPassword ();
				// The product is zero when either value is empty, so a half-filled account opens
				// the editor with both fields blank.
				if (username.Length * password.Length == 0)
					username = password = "";
				await Navigation.PushAsync (new pageEditAccount (username, password), false);
			} else {
				pIndex = _listSettings [1].IndexOf (pItem);
				// Index 0 of group 1 is the "add case" row and opens an empty editor; any other
				// row opens the editor for that case's number, taken from its Title.
				if (pIndex == 0)
					await Navigation.PushAsync (new pageEditWacc (), false);
				else
					await Navigation.PushAsync (new pageEditWacc (pItem.Title), false);
			}

			return;
		}

		async System.Threading.Tasks.Task<int> AddSingleCases ()
		{
			// Loads the stored cases into _mUtils._lCasesToShow before they are copied into group
			// 1; the return value counts the "add case" row too.
			await _mUtils.getWaccCasesFromDBToList ();
			foreach (var item in _mUtils._lCasesToShow) {
				_listSettings [1].Add (new classSettings () { Title = item.ccn, Subtitle = item.user_desc, txtColor = Color.Black });
			}
			return _listSettings [1].Count;
		}

		IList<classLanguageList> getLangList()
		{
			return new List<classLanguageList>() {
				new classLanguageList() { Id='B', Name="Bosanski".ToUpper()},
				new classLanguageList() { Id='H', Name="Hrvatski".ToUpper()},
				new classLanguageList() { Id='S', Name="Srpski - latinica".ToUpper() },
				new classLanguageList() { Id='C', Name="Српски - ћирилица".ToUpper() } };
		}

		/// <summary>
		/// Any code other than H, S or C falls back to Bosnian, the same default getIdFromLanguage
		/// uses.
		/// </summary>
		string getLanguageFromId (char langId)
		{
			string sLang = "Bosanski".ToUpper();
			switch (langId) {
			case 'B':
				return sLang;
			case 'H':
				sLang = "Hrvatski".ToUpper();
				break;
			case 'S':
				sLang = "Srpski - latinica".ToUpper();
				break;
			case 'C':
				sLang = "Српски - ћирилица".ToUpper();
				break;
			}
			return sLang;
		}

		string getIdFromLanguage (string sLang)
		{
			// Picker names are upper-cased, so the comparisons ignore case; an unknown name maps
			// to "B".
			if (sLang.Equals ("Hrvatski", StringComparison.OrdinalIgnoreCase))
				return "H";
			if (sLang.Equals ("Srpski - latinica", StringComparison.OrdinalIgnoreCase))
				return "S";
			if (sLang.Equals ("Српски - ћирилица", StringComparison.OrdinalIgnoreCase))
				return "C";
			return "B";
		}

		async void Handle_LanguageIndexChanged(object sender, EventArgs e)
		{
			Picker picker = sender as Picker;
			string sContent = picker.SelectedItem.ToString ();
			_sNewLangCode = getIdFromLanguage (sContent);
			// Nothing is downloaded when the picked language equals the current one; only the init
			// check below runs.
			if (!_sNewLangCode.Equals (_selectedLangId, StringComparison.OrdinalIgnoreCase)) {
				var _oldLang = _selectedLangId;
				// _selectedLangId is switched before the download because httGetNewLang reads it
				// to choose the pack to request.
				_selectedLangId = _sNewLangCode;
				IsBusy = true;
				if (await DoNewLang () == 0) {
					await _mUtils.setLanguageCode (_sNewLangCode[0]);
					// After a successful download the new code is stored and the last-update date
					// is reset; the alert asks the user to refresh existing cases so their notices
					// use the new language.
					await _mUtils.updateDB_resetLastUpdateDate ();
					IsBusy = false;
					if (await _mUtils.pushCountCases () > 0) {
						string sMark = _mUtils.translateString ("Da bi obavijesti o promjenama u predmetima bile na novoizabranom jeziku, morate ažurirati te predmete.");
						await DisplayAlert (_mUtils.translateString("Promjena jezika"), sMark, "OK");
					}
				} else {
					IsBusy = false;
					_selectedLangId = _oldLang;
					int nNewID = 0;
					// The index follows the order in getLangList (B=0, H=1, S=2, C=3); for example
					// a failed switch away from "S" puts the picker back on index 2.
					switch (_oldLang[0]) {
					case 'H':
						nNewID = 1;
						break;
					case 'S':
						nNewID = 2;
						break;
					case 'C':
						nNewID = 3;
						break;
					default:
						nNewID = 0;
						break;
					}
					picker.SelectedIndex = nNewID;
					await DisplayAlert (_mUtils.translateString("Promjena jezika"), _mUtils.translateString("Greška u internet komunikaciji"), "OK");
					return;
				}
			}

			if (_bIsInit)
				_bIsInit = false;
			else
				updateLanguage ();
		}

		void updateLanguage()
		{
			App.nav.CurrentPage.Title = _mUtils.translateString ("Postavke").ToUpper ();
			_sAddNewAccTitle = _mUtils.translateString ("dodajte novi korisnički račun").ToUpper ();
			lblLang.Text = _mUtils.translateString ("JEZIK:").ToUpper ();
			lbl2ndLine.Text = _mUtils.translateString ("U spisku predmeta prikaži:").ToUpper ();

			// postavke
			_listSettings[0].Title = _mUtils.translateString ("Korisnički račun").ToUpper ();
			_listSettings[1].Title = _mUtils.translateString ("Pojedinačni sudski predmeti").ToUpper ();

			// Each pass appends one new label and removes the front item, so after seven passes
			// all seven old labels are replaced by translated ones and the item count stays the
			// same.
			_l2ndLine = get2ndLineList ();
			foreach (var item in _l2ndLine) {
				pickCaseList2ndLine.Items.Add (item.Name);
				pickCaseList2ndLine.Items.RemoveAt(0);
			}
			_alternativeTxtInCasesList = _mUtils.get2ndLineField();
			_alternativeTxtInCasesListSection= _mUtils.get2ndLineSection(_alternativeTxtInCasesList);

			if (string.IsNullOrEmpty (_mUtils.getAccUsername ())) {
				_listSettings[0][0].Title = _mUtils.translateString ("dodajte novi korisnički račun").ToUpper ();
			}
			_listSettings[1][0].Title = _mUtils.translateString ("dodajte novi sudski predmet").ToUpper ();

			// Starts at 1 to skip the "add case" row; each case description is converted to the
			// script of the chosen language, Cyrillic for "C" and Latin otherwise.
			for (var i = 1; i < _listSettings[1].Count; i++) {
				if (_selectedLangId == "C")
					_listSettings [1][i].Subtitle = _mUtils.translate2Cyrillyc (_listSettings[1][i].Subtitle);
				else
					_listSettings [1][i].Subtitle = _mUtils.translate2Latin (_listSettings[1][i].Subtitle);
			}

			listView.ItemsSource = null;
			listView.ItemsSource = _listSettings;
		}

		public async System.Threading.Tasks.Task<int> DoNewLang()
		{
			// Returns 0 only when the pack was downloaded and stored; the new strings are then
			// reloaded from the database into the in-memory list used by translateString.
			if ((await httGetNewLang()).Equals("0")) {
				await _mUtils.langDB2List(true);
				return 0;
			} else
				return 1;
		}

		HttpClient _client;
		/// <summary>
		/// Returns "0" on success, "-3" when the request was cancelled (the timeout case), and "-1"
		/// for any other status or exception; the last two are also logged through insert2MobiErr.
		/// </summary>
		public async System.Threading.Tasks.Task<string> httGetNewLang()
		{
			string _url = cConstants._sApiUrl;
			string uri = string.Format("{0}oGetLangPack", _url);
			using (_client = new HttpClient ()) {
				var sNewLang = _selectedLangId;
				// The server is asked for "Sc" when the code is "C", while the other codes are
				// sent as they are.
				if (_selectedLangId.Equals ("C", StringComparison.OrdinalIgnoreCase))
					sNewLang = "Sc";
				var values = new Dictionary<string, string>{{"lang", sNewLang},{"category", "UI"},{"p_client_info",_version}};
				var content = new FormUrlEncodedContent (values);
				#pragma warning disable 0618
				content.Headers.Add( "Application","json");
				#pragma warning restore 0618
				try{
					_client.Timeout = TimeSpan.FromSeconds (_timeoutHttpsGetLangSec);
					CancellationToken mToken = new CancellationTokenSource().Token;
					HttpResponseMessage response = await _client.PostAsync(uri, content, mToken);
					if (response.StatusCode == HttpStatusCode.OK)
					{
						string contentResp ="";
						using (var stream = await response.Content.ReadAsStreamAsync())
						using (var reader = new StreamReader(stream)) {
							contentResp = reader.ReadToEnd();
						}
						// The JSON payload is the text between "json" tags in the response body; a
						// parse failure is caught below before any stored rows are deleted.
						string sJson = _mUtils.ExtractStringBetweenTags (contentResp, "json");

						JObject objJson = JObject.Parse(sJson);

						// All stored language rows are deleted before the "UI" array is written,
						// so the database holds only the newly downloaded pack.
						await _mUtils.deleteDB_all_lang_rows();
						JArray jsonArrResult = (JArray)objJson["UI"];
						await _mUtils.langJson2DB(jsonArrResult);
						return "0";
					}
					else{
						await _mUtils.insert2MobiErr ("pageSettings.httpGetNewLang http", string.Format ("params: newLAang={0}", sNewLang), 
							string.Format ("response.StatusCode = {0}", response.StatusCode.ToString ()));
						return "-1";
					}
				}
				catch(Exception exc){														// Return if error.
					// HttpClient reports its timeout as a cancelled task, so this message is
					// treated as a timeout and is not logged.
					if (exc.Message == "A task was canceled.")
					{ 
						return "-3";			// timeout
					}
					await _mUtils.insert2MobiErr ("pageSettings.httpGetNewLang http exc", string.Format ("params: newLAang={0}", sNewLang), 
						exc.Message);
					return "-1";
				}
			}
		}

		/// <summary>
		/// Labels must stay in this order and be upper-cased, because updateLanguage replaces
		/// picker items one for one and the selection is matched on these strings.
		/// </summary>
		IList<classCaseList2ndLine> get2ndLineList()
		{
			return new List<classCaseList2ndLine>() {
				new classCaseList2ndLine() { Id=1, Name = _mUtils.translateString("Broj predmeta").ToUpper() },
				new classCaseList2ndLine() { Id=1, Name = _mUtils.translateString("Broj i vrstu predmeta").ToUpper() },
				new classCaseList2ndLine() { Id=1, Name = _mUtils.translateString("Broj i datum početka").ToUpper() },
				new classCaseList2ndLine() { Id=1, Name = _mUtils.translateString("Broj predmeta i sud").ToUpper() },
				new classCaseList2ndLine() { Id=1, Name = _mUtils.translateString("Broj predmeta i tužioca").ToUpper() },
				new classCaseList2ndLine() { Id=1, Name = _mUtils.translateString("Broj predmeta i tuženog").ToUpper() },
				new classCaseList2ndLine() { Id=1, Name = _mUtils.translateString("Broj predmeta i sudiju").ToUpper() }
			};
		}

		void Handle_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// The chosen label is mapped back to its field key, which is stored through
			// set2ndLineField and used to refresh the matching section value.
			var pItem = pickCaseList2ndLine.Items[pickCaseList2ndLine.SelectedIndex];
			_alternativeTxtInCasesList = get2ndLineTextToField(pItem);
			_alternativeTxtInCasesListSection= _mUtils.get2ndLineSection(_alternativeTxtInCasesList);
			_mUtils.set2ndLineField(_alternativeTxtInCasesList);
		}

		string get2ndLineTextToField(string pItem)
		{
			// Compared ignoring case because picker labels are upper-cased while the translations
			// are not; "Broj predmeta" and any unmatched label give an empty key.
			if (pItem.Equals(_mUtils.translateString("Broj i vrstu predmeta"),StringComparison.OrdinalIgnoreCase))
				return "CTP_NAME";
			if (pItem.Equals(_mUtils.translateString("Broj i datum početka"), StringComparison.OrdinalIgnoreCase))
				return "BEGIN_DATE";
			if (pItem.Equals(_mUtils.translateString("Broj predmeta i sud"), StringComparison.OrdinalIgnoreCase))
				return "SUD";
			if (pItem.Equals(_mUtils.translateString("Broj predmeta i tužioca"), StringComparison.OrdinalIgnoreCase))
				return "TUŽITELJ";
			if (pItem.Equals(_mUtils.translateString("Broj predmeta i tuženog"), StringComparison.OrdinalIgnoreCase))
				return "TUŽENI";
			if (pItem.Equals(_mUtils.translateString("Broj predmeta i sudiju"), StringComparison.OrdinalIgnoreCase))
				return "SUDIJA";

			return "";
		}
		/// <summary>
		/// Reverse of get2ndLineTextToField; an empty or unknown key falls back to the plain "Broj
		/// predmeta" label.
		/// </summary>
		string get2ndLineTFieldToText(string pItem)
		{
			if (pItem.Equals("CTP_NAME"))
				return _mUtils.translateString("Broj i vrstu predmeta").ToUpper();
			if (pItem.Equals("BEGIN_DATE"))
				return _mUtils.translateString("Broj i datum početka").ToUpper();
			if (pItem.Equals("SUD"))
				return _mUtils.translateString("Broj predmeta i sud").ToUpper();
			if (pItem.Equals("TUŽITELJ"))
				return _mUtils.translateString("Broj predmeta i tužioca").ToUpper();
			if (pItem.Equals("TUŽENI"))
				return _mUtils.translateString("Broj predmeta i tuženog").ToUpper();
			if (pItem.Equals("SUDIJA"))
				return _mUtils.translateString("Broj predmeta i sudiju").ToUpper();
			return _mUtils.translateString("Broj predmeta").ToUpper();
		}
	}
}

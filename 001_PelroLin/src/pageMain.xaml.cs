/*
 * Serves as the app's main menu page and drives the bulk update of locally stored court cases. On
 * appearing it creates the SQLite tables if needed and pushes the EULA page while the app
 * properties lack an "EULA" key. On the first run it downloads the UI language pack and an install
 * id, and on a version change it reports the change and reloads the language pack. An update goes
 * through AzurirajPredmete: an optional account check (DoAccCount, accVerification), a case list
 * from _mUtils, an optional server-side filter (httpFilterCase), then one httpCase POST per case,
 * with results summed into shared counters that sendUpdateStatistic reports. Each HTTP method
 * stores its new client in the shared _client field, so Clicked_Cancel can cancel whichever
 * request is in flight, and _IsApiCanceled stops the loops between steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelroLin.Persistence;
using PelroLin;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using Plugin.Connectivity;
using Plugin.DeviceInfo;
using System.IO;
using PCLStorage;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;

namespace PelroLin
{
    public partial class pageMain : ContentPage
    {
        /// <summary>
        /// Obtained from the platform ISQLiteDb service in OnAppearing and used there only to
        /// create the tables.
        /// </summary>
        SQLite.SQLiteAsyncConnection _dbConnection;
        cUtils _mUtils = new cUtils();
        /// <summary>
        /// Case row count from controlsVisibility; the update and show-cases buttons are enabled
        /// only when it is above zero.
        /// </summary>
        private int _nCaseRowsInDB=0;
        /// <summary>
        /// Radnje row count from controlsVisibility; bttnRadnje is enabled only when it is above
        /// zero.
        /// </summary>
        private int _nRadnjeRowsInDB=0;

        /// <summary>
        /// Each HTTP method assigns a fresh client here in its using statement, so the field always
        /// refers to the latest request's client, which is the one Clicked_Cancel cancels.
        /// </summary>
        HttpClient _client  = new HttpClient();
        /// <summary>
        /// Set by Clicked_Cancel and by accVerification on a timeout, reset at the start of
        /// AzurirajPredmete, and read between account check and cases.
        /// </summary>
        bool _IsApiCanceled=false;
        /// <summary>
        /// Start time for the duration in sendUpdateStatistic; it is restarted before the install
        /// statistic and again before the per-case loop.
        /// </summary>
        DateTime _updateDateTimeStart = DateTime.Now;
        /// <summary>
        /// Counts case responses that carried a status tag, and serves as the divisor for the
        /// average seconds per case.
        /// </summary>
        int _updateCasesUpdated = 0;
        /// <summary>
        /// Maps each returned status code to how often it came back; for example the statuses UC,
        /// UC, UF give {UC: 2, UF: 1}.
        /// </summary>
        Dictionary<string, int> _updateDictionary = new Dictionary<string, int>();
        /// <summary>
        /// When non-empty, OnAppearing runs doFilteredCases with it, so a page built with a filter
        /// starts updating right away.
        /// </summary>
        string _sSqlWhere = "";
        /// <summary>
        /// Identifiers of cases whose request failed, looked up from the DB by case and phase id,
        /// listed to the user after the loop.
        /// </summary>
        List<string> _lsCaseUpdateErrors = new List<string>();
        /// <summary>
        /// Case to open once startup finishes; OnAppearing clears it before use so a later
        /// appearance does not open it again.
        /// </summary>
        string _sCcnToShow = "";

        /// <summary>
        /// Only stores the filter; unlike the parameterless constructor it does not load language
        /// settings or refresh the buttons here, so OnAppearing does that work.
        /// </summary>
        public pageMain(string sWhere)
        {
            InitializeComponent();
            _sSqlWhere = sWhere;
        }

        /// <summary>
        /// Only stores the case identifier; OnAppearing later opens pageCase for it if it is found
        /// in the push table.
        /// </summary>
        public pageMain(string sCcn, bool bForceUpdate)
        {
            InitializeComponent();
            this._sCcnToShow = sCcn;
        }

        public pageMain()
        {
            InitializeComponent();
            Title = "";
            _sSqlWhere = "";

            // Loads the language and second-line list settings into cConstants statics before any
            // label is translated.
            cConstants._selectedLangId = _mUtils.getLanguageCode();
            cConstants._alternativeTxtInCasesList = _mUtils.get2ndLineField();
            cConstants._alternativeTxtInCasesListSection = _mUtils.get2ndLineSection(cConstants._alternativeTxtInCasesList);

            // Not awaited, since a constructor cannot await; the counts and button texts fill in
            // when the task completes.
            controlsVisibility();

            _mUtils.pushUnsubscribeProblems();
            _mUtils.pushUpdateServerPushTableProblems();
        }

        void getDeviceInfo()
        {
            cConstants._version = string.Format ("{0} # {1} # {2} # {3}", cConstants._versionNo, cConstants._deviceInstallId, CrossDeviceInfo.Current.Model, CrossDeviceInfo.Current.Version);
            // Builds the client info sent as p_client_info in every request, for example "V: 1.4 #
            // ID: x # Model: M # OS: Android 9 # res: 411x797"; it reads MainPage, so that page
            // must already exist and have a size.
            cConstants._version = string.Format("V: {0} # ID: {1} # Model: {2} # OS: {3} {4} # res: {5}x{6}", cConstants._versionNo, cConstants._deviceInstallId,
                CrossDeviceInfo.Current.Model,
                Device.RuntimePlatform ,
                CrossDeviceInfo.Current.Version,
                (int)Application.Current.MainPage.Width,(int)Application.Current.MainPage.Height);
        }

        /// <summary>
        /// Runs an update limited to the filter: the list comes from getCaseList4UpdateFromFilter,
        /// and bListProvided true skips the account check, the server filter and the case-list
        /// navigation, after which this page is popped.
        /// </summary>
        private async Task<int> doFilteredCases(string sWhere)
        {
            await _mUtils.getCaseList4UpdateFromFilter(sWhere );
            await AzurirajPredmete(true);
            await this.Navigation.PopAsync();
            return 0;
        }

        /// <summary>
        /// While busy only the cancel button is enabled; when idle, the three action buttons also
        /// need at least one stored row.
        /// </summary>
        void httpVisibility()
        {
            cmdOdustani.IsEnabled = this.IsBusy;
            cmdPostavke.IsEnabled = !this.IsBusy;
            bttnAzuriraj.IsEnabled = !this.IsBusy && (_nCaseRowsInDB>0);
            bttnRadnje.IsEnabled = !this.IsBusy && (_nRadnjeRowsInDB > 0);
            bttnPrikazi.IsEnabled = !this.IsBusy && (_nCaseRowsInDB > 0);
        }

        /// <summary>
        /// Recounts rows and sets upper-cased translated labels with counts, for example "...
        /// (12)"; it ignores IsBusy, so callers follow it with httpVisibility when busy state
        /// matters.
        /// </summary>
        async Task controlsVisibility()
        {
            _nCaseRowsInDB = await _mUtils.countDBRowsWithType(-1);
            _nRadnjeRowsInDB = await _mUtils.countRadnjeDBRows();
            bttnPrikazi.Text = string.Format("{0}", _mUtils.translateString("Prikaži predmete")).ToUpper( );
            bttnAzuriraj.Text = string.Format("{0} ({1})", _mUtils.translateString("Ažuriraj sve predmete"), _nCaseRowsInDB).ToUpper( );
            bttnRadnje.Text = string.Format("{0} ({1})", _mUtils.translateString("Prikaži radnje"), _nRadnjeRowsInDB).ToUpper( );
            cmdPostavke.Text = string.Format("{0}", _mUtils.translateString("Postavke")).ToUpper( );
            cmdOdustani.Text = string.Format("{0}", _mUtils.translateString("Odustani")).ToUpper( );
            bttnAzuriraj.IsEnabled = _nCaseRowsInDB>0;
            bttnRadnje.IsEnabled = _nRadnjeRowsInDB > 0;
            await _mUtils.countDBCasesWithData();
            bttnPrikazi.IsEnabled = _nCaseRowsInDB > 0;
        }
        /// <summary>
        /// Derives every size from the main page height; each action button is twice the icon
        /// height, so an icon size of 30 gives 60-unit buttons.
        /// </summary>
        void SetGuiObjectSizes()
        {
            double dIconSize = _mUtils.GetIconSize(Application.Current.MainPage.Height);

            imgPrikazi.WidthRequest = imgPrikazi.HeightRequest = dIconSize;
            imgRadnje.WidthRequest = imgRadnje.HeightRequest = dIconSize;
            imgAzuriraj.WidthRequest = imgAzuriraj.HeightRequest = dIconSize;
            imgPostavke.WidthRequest = imgPostavke.HeightRequest = dIconSize;
            imgOdustani.WidthRequest = imgOdustani.HeightRequest = dIconSize;

            double dFontSize = _mUtils.GetFontSize(Application.Current.MainPage.Height);
            bttnPrikazi.FontSize = bttnRadnje.FontSize  = bttnAzuriraj.FontSize = dFontSize;
            cmdPostavke.FontSize = cmdOdustani.FontSize = dFontSize;
            pbText.FontSize = dFontSize;

            bttnPrikazi.HeightRequest = bttnRadnje.HeightRequest = bttnAzuriraj.HeightRequest = 2 * dIconSize;
            cmdPostavke.HeightRequest = cmdOdustani.HeightRequest = 2 * dIconSize;

            gridMain.RowSpacing = _mUtils.GetGridrowSpacing(Application.Current.MainPage.Height);

        }

        /// <summary>
        /// async void override: the steps run in order, but Forms does not wait for them, so the
        /// page can be shown before the tables or the install id exist.
        /// </summary>
        protected override async void OnAppearing() {
            base.OnAppearing ();

            DependencyService.Get<IOrientation>().setPortraitOrientation();
            SetGuiObjectSizes();

            // Runs on every appearance; sqlite-net creates each table if it is missing and keeps
            // existing tables, so stored data survives.
            _dbConnection = DependencyService.Get<ISQLiteDb> ().GetConnection ();
            await _dbConnection.CreateTableAsync<cConstants.tblCasesRow> ();
            await _dbConnection.CreateTableAsync<cConstants.tblLangRow> ();
            await _dbConnection.CreateTableAsync<cConstants.tblSecLineRow> ();
            await _dbConnection.CreateTableAsync<cConstants.tblFileSysRow> ();
            await _dbConnection.CreateTableAsync<cConstants.tblCalendar> ();
            await _dbConnection.CreateTableAsync<cConstants.tblRadnje>();
            await _dbConnection.CreateTableAsync<cConstants.tblSystemVar>();
            await _dbConnection.CreateTableAsync<cConstants.tblPushNote>();


            // Without the EULA key nothing else in this method runs; the setup below happens on a
            // later appearance, once the key is present.
            if (!Application.Current.Properties.ContainsKey("EULA") )
            {
                this.Title = "";
                await this.Navigation.PushAsync(new pageEULA(), false);
            }
            else
            {

                // An empty stored installID means the install has not finished a first run yet.
                string sObjInsId =await _mUtils.getSystemVariable("installID", "");

                if (string.IsNullOrEmpty(sObjInsId))
                {
                    Style style1 = new Style(typeof(Label))
                    {
                        Setters = {
                            new Setter {Property = Label.TextColorProperty, Value = Color.Red },
                            new Setter {Property = Label.FontSizeProperty, Value = 30 },
                        }
                    };
                    pbText.Style = style1;
                    pbText.Text = "Inicijalizacija...";
                    pb.Progress = 0.0;
                    IsBusy = true;
                    // Offline, the language download and install id request are skipped, and the
                    // check at the "?" test below decides from whatever _deviceInstallId already
                    // holds.
                    if (CrossConnectivity.Current.IsConnected) {
                        await pb.ProgressTo(0.33, 10, Easing.Linear);
                        await httGetNewLang();
                        // Restarts the timer after the language download so the install statistic
                        // measures only what follows.
                        _updateDateTimeStart = DateTime.Now;
                        await pb.ProgressTo(0.66, 10, Easing.Linear);
                        cConstants._deviceInstallId = await _mUtils.getInstallId();
                    }
                    getDeviceInfo ();
                    await pb.ProgressTo(1, 10, Easing.Linear);

                    // Ovo je prvo pokretanje...
                    int ncases = await _mUtils.countDBRowsWithType(-1);
                    // No case rows at all is reported as a fresh install.
                    if (ncases == 0)
                    {
                        await sendUpdateStatistic("install");
                    }

                    // A "?" id is not stored as installID, so the next start takes this first-run
                    // branch again.
                    if (!cConstants._deviceInstallId.Equals ("?")) {
                        Application.Current.Properties["InstallID"] = cConstants._deviceInstallId;
                        await Application.Current.SavePropertiesAsync();
                        await _mUtils.insertSystemVariable("installID", cConstants._deviceInstallId);
                        // Joins version and build, for example "1.4" and "27" give "1.4.27";
                        // storing it here keeps the check below from reporting an update right
                        // after install.
                        string sAppVer = string.Format("{0}.{1}", DependencyService.Get<IAppVersion>().GetVersion(),
                            DependencyService.Get<IAppVersion>().GetBuild());
                        await _mUtils.updateSystemVariable("AppVer", sAppVer);
                    }
                    IsBusy = false;
                }
                else
                {
                    cConstants._deviceInstallId = sObjInsId;
                    Application.Current.Properties["InstallID"] = cConstants._deviceInstallId;
                    await Application.Current.SavePropertiesAsync();
                    getDeviceInfo ();
                }

                string sAppVer1 =  string.Format("{0}.{1}", DependencyService.Get<IAppVersion>().GetVersion(),
                                DependencyService.Get<IAppVersion>().GetBuild());
                string sVerDb = await _mUtils.getSystemVariable("AppVer","");
                // On a mismatch while online it reports for example "update 1.4.26->1.4.27",
                // stores the new value and reloads the language pack; offline, AppVer stays old,
                // so the check repeats on the next appearance.
                if(!sAppVer1.Equals(sVerDb, StringComparison.OrdinalIgnoreCase) && CrossConnectivity.Current.IsConnected)
                {
                    await sendUpdateStatistic(string.Format("update {0}->{1}", sVerDb,sAppVer1));
                    await _mUtils.updateSystemVariable("AppVer", sAppVer1);
                    await httGetNewLang();
                }

                // Loads the language rows into memory before controlsVisibility translates the
                // button labels.
                await _mUtils.langDB2List(false);
                await controlsVisibility();
                httpVisibility ();
                // Settings stays reachable even when httpVisibility has disabled it.
                cmdPostavke.IsEnabled = true;
                if (!string.IsNullOrEmpty(this._sSqlWhere))
                {
                    await doFilteredCases(this._sSqlWhere);
                }
                // Title comes from translate2Cyrillyc and the bar colours are set on each
                // appearance, because Clicked_Settings clears this page's title.
                App.nav.CurrentPage.Title = _mUtils.translate2Cyrillyc("E-SUD");
                ((NavigationPage)Application.Current.MainPage).BarBackgroundColor = Color.White;
                ((NavigationPage)Application.Current.MainPage).BarTextColor = cConstants._colorAppBlue;

                if (!string.IsNullOrEmpty(_sCcnToShow))
                {
                    string sCaseToShow = this._sCcnToShow;
                    this._sCcnToShow = "";
                    // Opens the case only when it is in the push table; otherwise the miss is
                    // written to the mobile error log.
                    if(await _mUtils.pushIsCaseInPushTable(sCaseToShow) > 0)
                    {
                        await Navigation.PushAsync(new pageCase(sCaseToShow, "", true) , false);
                    }
                    else
                    {
                        await _mUtils.insert2MobiErr("pageMain push read", "", string.Format("[{0}] nije pronadjen u spisku i nije prikazan", sCaseToShow));
                    }
                }

            }
         }


        /// <summary>
        /// Guarded twice so repeated taps cancel only once; CancelPendingRequests acts on the
        /// client currently in _client.
        /// </summary>
        async void Clicked_Cancel(object sender,EventArgs e)
        {
            if (!cmdOdustani.IsEnabled)
            {
                return;
            }
            if (_IsApiCanceled)
            {
                return;
            }

            cmdOdustani.IsEnabled = false;


            _IsApiCanceled = true;
            try
            {
                // Any exception, such as from a client already disposed by its using block, is
                // ignored so that the page state below is still restored.
                _client.CancelPendingRequests();
            }
            catch (Exception)
            {
            }
            // IsBusy is reset here because the update loop returns on a cancel without resetting
            // it.
            IsBusy = false;

            await controlsVisibility();
            httpVisibility();
        }

        async void Clicked_ShowCases(object sender,EventArgs e)
         {

            if (!bttnPrikazi.IsEnabled)
            {
                return;
            }

            await this.Navigation.PushAsync(new pageCasesList(), false);
        }

        /// <summary>
        /// Clears labels and disables the action buttons before navigating; controlsVisibility
        /// restores them when this page appears again.
        /// </summary>
        async void Clicked_Settings(object sender,EventArgs e) {

            if (!cmdPostavke.IsEnabled)
            {
                return;
            }
            this.Title = "";
            bttnPrikazi.Text = "";
            bttnAzuriraj.Text = "";
            bttnRadnje.Text = "";
            cmdPostavke.Text = "";

            bttnRadnje.IsEnabled = bttnPrikazi.IsEnabled = bttnAzuriraj.IsEnabled = false; 

            await this.Navigation.PushAsync(new pageSettings(), false);
         }

        async void Clicked_Radnje(object sender, EventArgs e)
        {
            if (!bttnRadnje.IsEnabled)
            {
                return;
            }

            await this.Navigation.PushAsync(new pageRadnje(), false);

        }
        /// <summary>
        /// Sets _bExcludeArchivedCases to false, so AzurirajPredmete runs the account check and
        /// includes archived cases.
        /// </summary>
        async void Clicked_AzurirajSvePredmete(object sender,EventArgs e) {

            
            if (!bttnAzuriraj.IsEnabled)
            {
                return;
            }

            if (!CrossConnectivity.Current.IsConnected)
            {
                await DisplayAlert(
                    _mUtils.translateString("Ažuriranje podataka"),
                    _mUtils.translateString("Nema internet konekcije"),
                    "OK");
                return;
            }

            cConstants._bExcludeArchivedCases = false;
            await AzurirajPredmete();
         }

        /// <summary>
        /// Updates the cases in _lstCasesToUpdate one at a time. With bListProvided false, the list
        /// is built here, the account is checked and the case list opens afterwards. Returns -1
        /// when the account check fails or is canceled and 0 otherwise, including after a cancel
        /// inside the loop.
        /// </summary>
        async Task<int> AzurirajPredmete(bool bListProvided = false)
        {

            // Cleared first so a cancel from an earlier run does not stop this one.
            _IsApiCanceled = false;

            pb.Progress = 0.0;
            Style LabelStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {Property = Label.TextColorProperty, Value = Color.Red },
                    new Setter {Property = Label.FontSizeProperty, Value = 30 },
            }
        };
            pbText.Style = LabelStyle;
            pbText.Text = _mUtils.translateString( "Prikupljam brojeve predmeta...");

            // Busy state makes httpVisibility leave only the cancel button enabled for the whole
            // run.
            this.IsBusy = true;
            httpVisibility();

            _updateDateTimeStart=DateTime.Now;
            if (!bListProvided)
            {
                if (!cConstants._bExcludeArchivedCases)
                {
                    // The account check runs only when archived cases are included, because that
                    // update uses the account's case list. A failed or canceled check ends the
                    // update with the page idle again.
                    if (await DoAccCount() < 0 || _IsApiCanceled)
                    {
                        this.IsBusy = false;
                        httpVisibility();
                        return -1;
                    }
                }
                // Fills _mUtils._lstCasesToUpdate from the DB, with or without archived cases.
                await _mUtils.getCaseList4Update(cConstants._bExcludeArchivedCases);

                // When getList4Filter reports cases to check, httpFilterCase adds to
                // _lstCasesToUpdateFiltered those the server says changed, and adds all of them on
                // any error.
                if(await _mUtils.getList4Filter() > 0)
                {
                    await httpFilterCase();
                }
                // Replaces the update list with the filtered list, so only those cases get a
                // per-case request.
                _mUtils._lstCasesToUpdate.Clear();
                _mUtils._lstCasesToUpdate.AddRange(_mUtils._lstCasesToUpdateFiltered);
            }
            

            // Count is fixed before the loop; the progress fraction and the "n / total" label both
            // use it.
            int nCasesToUpdate = _mUtils._lstCasesToUpdate.Count;
            _updateCasesUpdated = 0;
            _updateDictionary = new Dictionary<string, int>();

            if (nCasesToUpdate>0)
            {
                _updateDateTimeStart = DateTime.Now;
                this._lsCaseUpdateErrors.Clear();
                for (int iCount1 = 0; iCount1 < nCasesToUpdate; iCount1++)
                {
                    // Cancel is only seen between cases; the request in flight is stopped through
                    // _client, and the method returns without statistics or navigation.
                    if (_IsApiCanceled)
                    {
                        _mUtils._lstCasesToUpdate.Clear();
                        return 0;
                    }
                    cConstants.requestData item4Update = _mUtils._lstCasesToUpdate[iCount1];
    
                    await DoCase(item4Update);
                    // Progress is cases done over total; for example the third of 12 cases gives
                    // 0.25.
                    await pb.ProgressTo((double)(iCount1 + 1) / nCasesToUpdate, 10, Easing.Linear);
                    pbText.Text = string.Format("{0} {1} / {2}" ,_mUtils.translateString( "Obrada predmeta" ),( iCount1 + 1) , nCasesToUpdate );
                    pbText.Style = LabelStyle;
                }

                // Statistic label: "update all", "update nonarchived", or "Update filtered" when
                // the list was passed in, which takes precedence.
                string recap = "update all";
                if (cConstants._bExcludeArchivedCases)
                {
                    recap = "update nonarchived";
                }

                if (bListProvided)
                {
                    recap = "Update filtered";
                }
                await sendUpdateStatistic(recap);

                // With more than five failures only the count is shown; with five or fewer each
                // failed case is listed on its own line.
                if (_lsCaseUpdateErrors.Count>0)
                {
                    await sendUpdateStatistic(string.Format("pageMain.Azuriraj predmete warning: {0} predmeta nije azurirano", _lsCaseUpdateErrors.Count));
                    string message = "";
                    if (_lsCaseUpdateErrors.Count>5)
                    {
                        message = string.Format("{0}{1}{2}{3} {4} {5}", System.Environment.NewLine, _mUtils.translate2Cyrillyc("Ažuriranje  neuspješno za"), System.Environment.NewLine, _lsCaseUpdateErrors.Count, _mUtils.translate2Cyrillyc("predmet(a)."),System.Environment.NewLine);
                        message += string.Format("{0} ", _mUtils.translateString("Molimo pokušajte ponovo."));
                    }
                    else
                    {
                        message = string.Format("{0}{1}:{2}{3}", System.Environment.NewLine, _mUtils.translate2Cyrillyc("Ažuriranje neuspješno za predmet(e)"),System.Environment.NewLine, System.Environment.NewLine);
                        foreach (var item in _lsCaseUpdateErrors)
                        {
                            message += string.Format( "{0}{1}", item,System.Environment.NewLine);
                        }
                    }

                    await DisplayAlert(
                             _mUtils.translate2Cyrillyc("Ažuriranje predmeta"),
                             message,
                             "OK");
                }

            }

            this.IsBusy = false ;
            // Cancel is disabled directly because httpVisibility is not called after IsBusy is
            // cleared here.
            cmdOdustani.IsEnabled = false;
            if (!bListProvided)
            {
                await this.Navigation.PushAsync(new pageCasesList(), false);
            }
            return 0;
        }

        /// <summary>
        /// Shows the activity indicator while the case list, archived cases included, is built,
        /// then clears it.
        /// </summary>
        async Task<string> getAccCasses()
        {

            pbActivity.IsRunning = true;
            pbText.Text = "a";
            await _mUtils.getCaseList4Update(false);
            pbActivity.IsRunning = false;
            pbText.Text = "";

            return "";
        }


        /// <summary>
        /// Sends the cases to check to oCaseUpdateFilter and receives the identifiers that need
        /// updating. Returns "" for an empty list, an ["error"] reply or a missing json tag, "0"
        /// after a normal filter, "-1" on a non-OK status or exception, and "-3" on a cancel or
        /// timeout; every result other than "0" passes all cases through.
        /// </summary>
        public async Task<string> httpFilterCase()
        {

            if (_mUtils._lstCasesToFilter.Count == 0)
            {
                return "";
            }

            string URL1 = cConstants._sApiUrl; // Nove metode, ispravni tipovi u pozivu

            string api = string.Format("{0}oCaseUpdateFilter", URL1);
            string user = _mUtils.getAccUsername();
            string pass = _mUtils.getAccPassword();

            string sJsonArray = "";
            // Builds one object per case with fields ccn, wacc, case, phase, prts and lu; prts is
            // sent empty when wacc is empty.
            for (int i = 0; i < _mUtils._lstCasesToFilter.Count; i++)
            {
                cConstants.requestData item4Update = _mUtils._lstCasesToFilter[i];

                //ccn,wacc,case,phase,prts,lu
                string sJson = string.Format(  "\"ccn\":\"{0}\",\"wacc\":\"{1}\",\"case\":\"{2}\",\"phase\":\"{3}\",\"prts\":\"{4}\",\"lu\":\"{5}\"",
                    item4Update.ccn,item4Update.wacc,item4Update.case_id,item4Update.phase_id,string.IsNullOrEmpty(item4Update.wacc )?"":item4Update.prt_id,item4Update.last_update_date);
                sJsonArray += "{" + sJson + "},";
            }
            // Drops the trailing comma and wraps the objects, for example "{a},{b}," becomes
            // "[{a},{b}]".
            sJsonArray = "[" + sJsonArray.TrimEnd(',') + "]";

            // Assigning the field lets Clicked_Cancel reach this request.
            using (_client = new System.Net.Http.HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    // Credentials, the JSON list and the client info are sent as multipart form
                    // fields.
                    foreach (var kvp in new KeyValuePair<string, string>[]
                    {
                    new KeyValuePair<string, string>("usrnme", user),
                    new KeyValuePair<string, string>("pass", pass),
                    new KeyValuePair<string, string>("p_list", sJsonArray),
                    new KeyValuePair<string, string>("p_client_info", cConstants._version )
                    })
                    {
                        content.Add(new StringContent(kvp.Value), kvp.Key);
                    }
                    try
                    {
                        // The timeout applies to this client only; a timeout surfaces as the
                        // canceled-task exception handled below.
                        _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutSecCaseFilter);
                        CancellationToken ct = new CancellationTokenSource().Token;

                        var response = await _client.PostAsync(api, content, ct);
                        string sResult = await response.Content.ReadAsStringAsync();

                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            string sJson = _mUtils.ExtractStringBetweenTags(sResult, "json");

                            if (sJson.Length>0)
                            {

                                // An ["error"] reply from the server means no filtering, so every
                                // case is updated.
                                if (sJson.Equals("[\"error\"]", StringComparison.OrdinalIgnoreCase))
                                {

                                    this._mUtils._lstCasesToUpdateFiltered.AddRange( this._mUtils._lstCasesToFilter);
                                    return "";
                                }

                                // The reply is a JSON array of identifiers, each looked up by ccn
                                // in _lstCasesToUpdate.
                                List<string> lToUpdate = JsonConvert.DeserializeObject<List<string>>(sJson);

                                for (int nIdx = 0; nIdx < lToUpdate.Count; nIdx++)
                                {
                                    cConstants.requestData caseToUpdate = _mUtils._lstCasesToUpdate.Find(obj => lToUpdate[nIdx].Equals(obj.ccn));
                                    // As in httpCase, a case without wacc has its ccn cleared
                                    // before it is queued.
                                    if (string.IsNullOrEmpty(caseToUpdate.wacc))
                                    {
                                        caseToUpdate.ccn = "";
                                    }
                                    this._mUtils._lstCasesToUpdateFiltered.Add(caseToUpdate);
                                }

                                string sToSkip = "";
                                // Cases the server did not return are collected as a quoted SQL
                                // list, doubling quotes, for example A and O'B give ('A','O''B'),
                                // and they get their last local update date set instead of a
                                // request.
                                foreach (var itemFilter in _mUtils._lstCasesToFilter)
                                {
                                    if(!lToUpdate.Contains(itemFilter.ccn))
                                    {
                                        sToSkip += string.Format("'{0}',", (itemFilter.ccn ?? "").Replace("'", "''"));
                                    }
                                }

                                if (!string.IsNullOrEmpty(sToSkip))
                                {
                                    sToSkip = sToSkip.TrimEnd(',');
                                    sToSkip = string.Format("({0})", sToSkip);
                                    await this._mUtils.setCaseLastLocalUpdateDateWhereCcnIn(sToSkip);
                                }

                            }
                            else
                            {
                                this._mUtils._lstCasesToUpdateFiltered.AddRange( this._mUtils._lstCasesToFilter);
                                return "";

                            }
                            return "0";
                        }
                        // A non-OK status passes all cases through so none is skipped.
                        this._mUtils._lstCasesToUpdateFiltered.AddRange(this._mUtils._lstCasesToFilter);
                        return "-1";
                    }
                    catch (Exception ex)
                    {

                        // Same fallback on an exception; only the exact canceled-task message maps
                        // to "-3".
                        this._mUtils._lstCasesToUpdateFiltered.AddRange(this._mUtils._lstCasesToFilter);
                        if (string.Equals(ex.Message, "A task was canceled."))
                        {
                            return "-3";
                        }
                        return "-1";
                    }
                }
            }
        }

        /// <summary>
        /// The result string from httpCase is discarded; failures are seen only through
        /// _lsCaseUpdateErrors.
        /// </summary>
        private async Task DoCase(cConstants.requestData par)
        {
            await httpCase(par);
        }

        /// <summary>
        /// Posts one case to oGetCaseData_V2, with "A" appended on Android, and writes any returned
        /// data to the DB. Returns updateDBFromJson's result for UC or UF replies that carry json,
        /// "0" for other OK replies, "-1" for a non-OK status or exception, and "-3" on a cancel or
        /// timeout.
        /// </summary>
        public async Task<string> httpCase(cConstants.requestData par)
        {
            string URL1 = cConstants._sApiUrl;

            string api = string.Format("{0}oGetCaseData_V2", URL1);
            if(Device.RuntimePlatform  == Device.Android)
            {
                api += "A";
            }
            using (_client = new System.Net.Http.HttpClient())
            {

                string sLang = cConstants._selectedLangId;
                // Language code "C" is sent as "Sc"; other codes are sent unchanged.
                if (sLang.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    sLang = "Sc";
                }

                // Only one credential set goes out: without wacc the ccn is blanked and username
                // and password are sent; with wacc those two are blanked.
                if (string.IsNullOrEmpty( par.wacc))
                {
                    par.ccn = "";
                }else
                {
                    par.password = "";
                    par.username = "";
                }

                var values = new Dictionary<string, string>
                {
                    {"usrnme", par.username},
                    {"pass", par.password},
                    {"ccn", par.ccn},
                    {"wacc", par.wacc},
                    {"p_language",sLang},
                    { "p_case_id", par.case_id.ToString() },
                    { "p_phase_id",  par.phase_id.ToString() },
                    { "p_prts", par.prt_id },
                    { "p_last_update", par.last_update_date},
                    { "p_client_info", cConstants._version }


            };

                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");


                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutSecCaseUpdate);
                    CancellationToken ct = new CancellationTokenSource().Token;

                    var response = await _client.PostAsync(api, content, ct);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string sResult = "";
                        using (System.IO.Stream stream = await response.Content.ReadAsStreamAsync())
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(stream))
                        {
                            sResult = sr.ReadToEnd();
                        }

                        // A reply without a status tag counts as neither updated nor failed and
                        // returns "0".
                        string sStatusCode = _mUtils.ExtractStringBetweenTags(sResult, "status");

                        if (sStatusCode.Length>0)
                        {
                            _updateCasesUpdated++;

                            string sStartDate = _mUtils.ExtractStringBetweenTags(sResult, "start_date");

                            // Increments the count for a known status or adds it with 1.
                            if (_updateDictionary.ContainsKey(sStatusCode))
                            {
                                int nValue = 0;
                                _updateDictionary.TryGetValue(sStatusCode, out nValue);
                                _updateDictionary[sStatusCode] = ++nValue;
                            }
                            else
                            {
                                _updateDictionary.Add(sStatusCode, 1);
                            }


                            // Only UC and UF replies carry case data to store; the start_date tag
                            // is passed along with them.
                            if (sStatusCode == "UC" || sStatusCode == "UF")
                            {
                                string sJson = _mUtils.ExtractStringBetweenTags(sResult, "json");
                                if (sJson.Length>0)
                                {
                                    return (await _mUtils.updateDBFromJson(sStatusCode, sJson, sStartDate, par.case_id,par.phase_id)).ToString ();
                                }
                            }
                        }
                        return "0";
                    }
                    else
                    {
                        // A failure records the case's identifier from the DB so the summary alert
                        // can name it.
                        _lsCaseUpdateErrors.Add(await _mUtils.GetCcnFromDB( par.case_id.ToString(), par.phase_id.ToString() ));
                        return "-1";
                    }
                }
                catch (Exception ex)
                {
                    _lsCaseUpdateErrors.Add(await _mUtils.GetCcnFromDB(par.case_id.ToString(), par.phase_id.ToString()));
                    

                    if (string.Equals(ex.Message, "A task was canceled."))
                    {
                        return "-3";
                    }
                    return "-1";
                }
            }
        }

        /// <summary>
        /// Returns -2 offline, 0 when the username or password is empty, otherwise
        /// accVerification's number, and -1 on a cancel. A negative result shows an alert and
        /// clears the busy state; zero or positive returns silently.
        /// </summary>
        private async Task<int> DoAccCount()
        {
            string accountCheck = "-2";
            if (CrossConnectivity.Current.IsConnected) {
                string sUser = _mUtils.getAccUsername();
                string sPass = _mUtils.getAccPassword();
                accountCheck = "0";
                if (!string.IsNullOrEmpty(sUser) && !string.IsNullOrEmpty(sPass))
                {
                    accountCheck =await accVerification(sUser, sPass);
                }
                if (_IsApiCanceled )
                {
                    return -1;
                }
            }

            short nRetCode = -2;
            // A string that is not a number makes TryParse set nRetCode to 0, so it is treated
            // like the 0 case.
            short.TryParse(accountCheck, out nRetCode);
            string sMessage = "";

            switch (nRetCode)
            {
                case -3:
                    sMessage = _mUtils.translateString("Neuspjela provjera korisničkog računa. Molimo pokušajte ponovo.");
                    break;
                case -2:
                    sMessage = _mUtils.translateString("Nema internet konekcije");
                    break;
                case -1:
                    sMessage =  _mUtils.translateString("Greška u internet komunikaciji");
                    break;
                // This message is built but shown only for negative codes, so a result of 0 lets
                // the update continue.
                case 0:
                    sMessage = string.Format("{0} {1} {2}",
                        _mUtils.translateString("Korisničko ime ili lozinka nisu ispravni"),
                        _mUtils.translateString("ili"),
                        _mUtils.translateString("korisničkom računu nije pridružen niti jedan predmet.")
                    );
                    break;
            }

            // After a cancel no alert is shown; Clicked_Cancel has already reset the page.
            if (!_IsApiCanceled)
            {
                if (nRetCode < 0)
                {
                    this.IsBusy = false;

                    await DisplayAlert(
                                    _mUtils.translateString("Ažuriranje predmeta"),
                                    sMessage,
                                    "OK"); 

                    httpVisibility();
                }
            }

            return nRetCode;
        }

        /// <summary>
        /// Returns the number from accJson2DB for a reply with json, "0" when the json tag is
        /// empty, "-1" on a non-OK status or other exception, and "-3" on a cancel or timeout,
        /// which also sets _IsApiCanceled so AzurirajPredmete stops.
        /// </summary>
        public async Task<string> accVerification(string user, string pass)
        {
            string URL1 = cConstants._sApiUrl; // Nove metode, ispravni tipovi u pozivu

            string api = string.Format("{0}oGetAccountCases", URL1);
            using (_client = new System.Net.Http.HttpClient())
            {


                var values = new Dictionary<string, string>
                {
                    {"usrnme", user},
                    {"pass", pass},
                    {"p_nadimak", ""},
                    {"p_client_info", cConstants._version }
                };

                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");


                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsVerifyAcc);
                    CancellationToken ct = new CancellationTokenSource().Token;

                    var response = await _client.PostAsync(api, content, ct);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string sResult = "";
                        using (System.IO.Stream stream = await response.Content.ReadAsStreamAsync())
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(stream))
                        {
                            sResult = sr.ReadToEnd();
                        }


                        string sJson = _mUtils.ExtractStringBetweenTags(sResult, "json");
                        if(sJson.Length > 0 )
                        {
                            return (await _mUtils.accJson2DB(sJson)).ToString();
                        }
                        else
                        {
                            await _mUtils.insert2MobiErr("pageMain.accVerification sJson.Length==0", string.Format("params: user={0}", user),string.Format("sJson = {0}", sJson));
                            return "0";
                        }
                    }
                    else
                    {
                        await _mUtils.insert2MobiErr("pageMain.accVerification http", string.Format("params: user={0}", user), string.Format( "response.StatusCode = {0}" , response.StatusCode.ToString()));
                    return "-1";
                    }
                }
                catch (Exception ex)
                {
                    if (string.Equals(ex.Message, "A task was canceled."))
                    {
                        _IsApiCanceled = true;
                        return "-3";
                    }
                    return "-1";
                }
            }

        }

        /// <summary>
        /// Posts a log entry to oInsertMobiLog with the duration, average seconds per case and
        /// status counts; any failure other than a cancel is written to the local error log, and it
        /// always returns 0.
        /// </summary>
        async Task<int> sendUpdateStatistic(string pAction,int nTotalCases=0)
        {

            TimeSpan tsDiff = DateTime.Now - _updateDateTimeStart;
            double dAverage = 0.0;
            string sCountCase = "";
            string comments = "";

            // A non-zero total prefixes the updated count, replaces it with the total and appends
            // " smart" to the action.
            if(nTotalCases != 0)
            {
                sCountCase = string.Format("{0}/", _updateCasesUpdated);
                _updateCasesUpdated = nTotalCases;
                pAction += " smart";
            }
            if (_updateCasesUpdated > 0)
            {
                // For example 12.5 seconds over 10 cases gives 1.25, sent as "1.250" in invariant
                // culture so the decimal point is always a dot.
                dAverage = tsDiff.TotalSeconds / _updateCasesUpdated;
            }
            string sStatus = "[";
            foreach(var item in _updateDictionary)
            {
                sStatus += string.Format(" {0}: {1}, ", item.Key , item.Value);
            }
            sStatus += "]";
            // Produces for example "Sec: 12.50 # Cases: 10/12 # Status: [ UC: 10, ]", where 12 is
            // the stored case count.
            comments = string.Format("Sec: {0:#0.00} # Cases: {3}{1}/{4} # Status: {2}", tsDiff.TotalSeconds, _updateCasesUpdated, sStatus, sCountCase,_nCaseRowsInDB);


            string user = _mUtils.getAccUsername();
            string sParams = string.Format("Username: {0}", user);
            // An empty username is logged as "wacc only", that is, updates that used only wacc.
            if(user.Length == 0)
            {
                sParams = "wacc only";
            }

            

            string URL1 = cConstants._sApiUrl; 

            string api = string.Format("{0}oInsertMobiLog", URL1);
            using (_client = new System.Net.Http.HttpClient())
            {

                var values = new Dictionary<string, string>
                {
                    {"p_client_info", cConstants._version },
                    {"p_action",  pAction},
                    {"p_result", dAverage.ToString("#0.000", CultureInfo.InvariantCulture) },
                    {"p_params", sParams},
                    {"p_comments", comments }
                };

                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");


                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsSendStatSec);
                    CancellationToken ct = new CancellationTokenSource().Token;

                    var response = await _client.PostAsync(api, content, ct);
                }
                catch (Exception ex)
                {
                    if (!string.Equals(ex.Message, "A task was canceled."))
                    {
                        await _mUtils.insert2MobiErr("pageMain.sendUpdateStatistic()", pAction, ex.Message);
                    }
                }

                return 0;
            }

        }
        /// <summary>
        /// Downloads the UI strings for the selected language ("C" sent as "Sc") and replaces all
        /// local language rows with them. Returns "0" on success, "-1" on a non-OK status or
        /// exception (logged), and "-3" on a cancel or timeout.
        /// </summary>
        public async Task<string> httGetNewLang()
        {
            string URL1 = cConstants._sApiUrl; 

            string api = string.Format("{0}oGetLangPack", URL1);
            using (_client = new System.Net.Http.HttpClient())
            {

                string sNewLang = cConstants._selectedLangId;
                if (sNewLang.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    sNewLang = "Sc";
                }

                var values = new Dictionary<string, string>
                {
                    {"lang", sNewLang},
                    {"category", "UI" },
                    { "p_client_info", cConstants._version }
                };

                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");


                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsGetLangSec);
                    CancellationToken ct = new CancellationTokenSource().Token;

                    var response = await _client.PostAsync(api, content, ct); 
                    if(response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string sResult = "";
                        using (System.IO.Stream stream = await response.Content.ReadAsStreamAsync())
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(stream))
                        {
                            sResult = sr.ReadToEnd();
                        }

                        string sJson = _mUtils.ExtractStringBetweenTags(sResult, "json");

                        // Parsing comes before the delete, so a reply that is not valid JSON
                        // throws here and the old language rows stay.
                        JObject objJson = JObject.Parse(sJson);

                        // DELETE from Local DB all language rows
                        await _mUtils.deleteDB_all_lang_rows();

                        // Only the "UI" array is stored, matching the category requested.
                        JArray lineArr = (JArray)objJson["UI"];
                        await _mUtils.langJson2DB(lineArr);
                        return "0";
                    }
                    await _mUtils.insert2MobiErr("pageMain.httpGetNewLang http", string.Format("params: newLAang={0}",sNewLang), string.Format("response.StatusCode = {0}", response.StatusCode.ToString()) );
                    return "-1";
                }
                catch (Exception ex)
                {
                    if (string.Equals(ex.Message, "A task was canceled."))
                    {
                        return "-3";
                    }
                    await _mUtils.insert2MobiErr("pageMain.httpGetNewLang http exc", string.Format("params: newLAang={0}", sNewLang), ex.Message);
                    return "-1";
                }
            }


        }
    }
}

/*
 * Shows one case, keyed by the string passed as sCcn, as a grouped list of seven sections built
 * from case JSON stored in the local database, and refreshes that data from a remote API. On first
 * appearance insertData runs twice, first over the previous JSON into _listOldSections and then
 * over the current JSON into _listSections, so current rows with no identical old row get the
 * updated background and the last of them becomes the scroll target. Pull-to-refresh, a forced
 * refresh at open and the notification switch all go through DoCase, which posts the request in
 * httpCase, lets the helper write the answer to the database and rebuilds the rows. Row taps open
 * calendar entries, documents or the pages that list all parties, events and documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Windows.Input;
using System.Globalization;
using System.IO;
using Plugin.Connectivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using PelroLin.Persistence;

namespace PelroLin {
    public partial class pageCase : ContentPage {
        /// <summary>
        /// Case key given to the constructor; it is the page title, the key for every database
        /// helper call and, wrapped in single quotes, the filter that fills the helper's update
        /// list.
        /// </summary>
        private string _ccn;
        /// <summary>
        /// Backing field for IsRefreshing; the setter raises PropertyChanged so anything bound to
        /// the property follows each change.
        /// </summary>
        bool _isRefreshing;
        /// <summary>
        /// One helper instance shared by every method here; some of its calls depend on state left
        /// by an earlier call, such as setJsonString before getCaseSectionValues and
        /// isOldJsonEmpty, or getCaseList4UpdateFromFilter before _lstCasesToUpdate is read.
        /// </summary>
        cUtils _mUtils = new cUtils();
        /// <summary>
        /// Reassigned inside a using block by each HTTP method, so each request gets its own
        /// client, which is disposed when that block ends.
        /// </summary>
        HttpClient _client;
        /// <summary>
        /// Status tag from the most recent case-data response; sendUpdateStatistic reads it to
        /// build its log comment.
        /// </summary>
        string _sUpdateStatus;
        /// <summary>
        /// Request data for this case, always taken from the first entry of the helper's update
        /// list right after that list is filled.
        /// </summary>
        cConstants.requestData _casePar;
        /// <summary>
        /// Copied from bForcedRefresh; makes OnAppearing first check the push table and then
        /// download the case once, after which it is cleared.
        /// </summary>
        bool _bIsNotificationRefresh;
        /// <summary>
        /// Last row marked with the updated background during a build of current data; OnAppearing
        /// scrolls to it once and then sets it back to null.
        /// </summary>
        object _objScrollTo;
        /// <summary>
        /// Holds the page content while a document download replaces it with a spinner overlay, so
        /// the same content can be put back afterwards.
        /// </summary>
        private View _mainOverlay;
        /// <summary>
        /// JSON section keys in display order; position i here is also the group index in
        /// _listSections and _listOldSections, and insertData and Handle_Tapped branch on these
        /// positions (2 for dated calendar rows, 3 for documents, 4, 5 and 6 for their own
        /// layouts).
        /// </summary>
        string[] saSectionsJson = new string[] { "osnovni", "stranke", "radnje", "dokumenti", "statusi", "pravni_osnovi", "mjere" };

        /// <summary>
        /// Only stores its arguments; the lists are built later in OnAppearing, which checks
        /// _ExecuteOnce, set true here, so the build happens on the first appearance only.
        /// </summary>
        public pageCase(string sCcn, string sSearchTerm, bool bForcedRefresh=false) {
            InitializeComponent();
            _ExecuteOnce = true;
            _ccn = sCcn;
            _Title = sCcn;
            _sSearchTerm = sSearchTerm;
            _bIsNotificationRefresh = bForcedRefresh;
        }

        public bool IsRefreshing {
            get { return _isRefreshing; }
            set {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }


        /// <summary>
        /// Runs each time the page stops being shown, including when a child page is pushed on top
        /// of it, and awaits updateDB_update_json for this case after the base handler.
        /// </summary>
        protected override async void OnDisappearing() {
            base.OnDisappearing();
            await _mUtils.updateDB_update_json(_ccn);
        }

        /// <summary>
        /// Runs on every appearance, also when coming back from a pushed page; the steps up to the
        /// _ExecuteOnce check run every time, the section build and help alert only once.
        /// </summary>
        protected override async void OnAppearing() {
            base.OnAppearing();

            DependencyService.Get<IOrientation>().setPortraitOrientation();
            // For a page opened with a forced refresh, a push-table count of zero for this case
            // pops the page without animation and nothing else runs.
            if (_bIsNotificationRefresh == true) {
                if (await _mUtils.pushIsCaseInPushTable(_ccn) == 0) {
                    await Navigation.PopAsync(false);
                    return;
                }
            }

            // Title and bar colours are set on the shared navigation page on every appearance, not
            // just the first.
            App.nav.CurrentPage.Title = _Title;
            App.nav.BarBackgroundColor = cConstants._colorAppBlue;
            App.nav.BarTextColor = Color.White;

            // The switch mirrors the push table: any count above zero shows it on, zero shows it
            // off.
            int nCountInsertedInPush = await _mUtils.pushIsCaseInPushTable(_ccn);
            switchNotification.IsToggled = nCountInsertedInPush > 0;

            // Only after the first build and only when Handle_Tapped recorded a calendar row: the
            // event may have been added or removed while the page was hidden, so that row's icon
            // is read again from the database.
            if (nActiveCalendarForItem != -1 && _ExecuteOnce == false) {
                // events were show, maybe events are removed from calendar, so we add marked calendar
                IsBusy = true;
                // nRowIdx equals the row's position in its group because insertData adds exactly
                // one row per JSON item and increments idx once per item, so it can index
                // _listSections[2] directly.
                string sActionDateTime = _listSections[2][nActiveCalendarForItem].formatedTxt.ToString();
                string sCalendarSign = await _mUtils.getCalendarImageNameFromRadnje(_ccn, sActionDateTime);
                // The list is rebound and scrolled to the row only when the stored icon differs
                // from the one shown, so an unchanged row causes no redraw.
                if (sCalendarSign.Equals(_listSections[2][nActiveCalendarForItem].ImageRight) == false) {
                    _listSections[2][nActiveCalendarForItem].ImageRight = sCalendarSign;
                    // ItemsSource is set to null and back so the ListView rebinds and shows the
                    // changed icon.
                    listView.ItemsSource = null;
                    listView.ItemsSource = _listSections;
                    listView.ScrollTo(_listSections[2][nActiveCalendarForItem], _listSections[2], ScrollToPosition.Start, true);
                }
                // Reset to -1 so this check runs once per calendar tap and not on later
                // appearances.
                nActiveCalendarForItem = -1;
                IsBusy = false;
            }

            // Every appearance after the first stops here and keeps the rows already built.
            if (_ExecuteOnce == false)
                return;

            _ExecuteOnce = false;

            // Old and current lists get the same seven translated, upper-cased headers in
            // saSectionsJson order, so group i means the same section in both.
            _listOldSections = new List<groupCase>() {
                new groupCase(_mUtils.translateString("Osnovni podaci").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Stranke").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Radnje").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Dokumenti").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Statusi").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Pravni osnovi").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Mjere").ToUpper(), "")
            };

            _listSections = new List<groupCase>() {
                new groupCase(_mUtils.translateString("Osnovni podaci").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Stranke").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Radnje").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Dokumenti").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Statusi").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Pravni osnovi").ToUpper(), ""),
                new groupCase(_mUtils.translateString("Mjere").ToUpper(), "")
            };
            // Order matters: the old pass must fill _listOldSections first, because the current
            // pass compares each new row's text against it to choose the updated background.
            await insertData(true);
            await insertData();


            listView.ItemsSource = null;
            listView.ItemsSource = _listSections;
            // Scrolls to the last updated row found during the current build, then clears the
            // target so it is used only once.
            if (_objScrollTo != null) {
                listView.ScrollTo(_objScrollTo, ScrollToPosition.MakeVisible, true);
                _objScrollTo = null;
            }

            // The help alert is shown only while the CasePageHelp key is missing; storing and
            // saving the key keeps it from showing again, also after a restart.
            bool bShowHelp = !Application.Current.Properties.ContainsKey("CasePageHelp");
            if (bShowHelp == true) {
                await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"), _mUtils.translateString("Za ažuriranje podataka prevucite prema dolje"), "OK");
                Application.Current.Properties["CasePageHelp"] = "1";
                await Application.Current.SavePropertiesAsync();
            }

            // The flag is cleared before the download so later appearances never repeat it; with
            // no connection the refresh indicator is turned off and only an alert is shown.
            if (_bIsNotificationRefresh == true) {
                _bIsNotificationRefresh = false;
                if (CrossConnectivity.Current.IsConnected == false) {
                    IsRefreshing = false;
                    await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                       _mUtils.translateString("Nema internet konekcije"), "OK");
                    return;
                }
                IsRefreshing = true;
                await DoCase();
                IsRefreshing = false;

                // A result of 1 is taken to mean the stored JSON is still empty after the
                // download, and a failure alert is shown.
                int nDBEmpty = await _mUtils.IsDBJsonEmpty(_ccn);
                if (nDBEmpty == 1) {
                    await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                       _mUtils.translateString("Ažuriranje podataka nije uspjelo."), "OK");
                }
            }
        }


        /// <summary>
        /// Reads the tapped row and clears the selection so the same row can be tapped again; the
        /// action depends only on nSection and nRowIdx: the last row of section 1, the last row of
        /// section 3 and row 10 of section 2 open list pages, rows 0 to 9 of section 2 go to the
        /// calendar, other rows of section 3 open a document.
        /// </summary>
        protected async void Handle_Tapped(object sender, System.EventArgs e) {
            classCase selectedItem = (classCase) listView.SelectedItem;
            listView.SelectedItem = null;

            // Position alone decides this: the final row of section 1 opens the page with all
            // parties, whatever its text.
            if (selectedItem.nSection == 1 && selectedItem.nRowIdx == (_listSections[1].Count - 1)) {
                // Prikaži sve stranke u predmetu launch
                if (CrossConnectivity.Current.IsConnected == false) {
                    await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                       _mUtils.translateString("Nema internet konekcije"), "OK");
                    return;
                }
                // The quoted case key fills the helper's _lstCasesToUpdate; its first entry
                // becomes the request data handed to the child page.
                await _mUtils.getCaseList4UpdateFromFilter(string.Format("'{0}'", _ccn));
                _casePar = _mUtils._lstCasesToUpdate[0];
                await Navigation.PushAsync(new pageAllParties(_ccn, _casePar), false);
                return;
            }

            // Computed once here and reused below, where the document branch skips this same final
            // row.
            int nLastDoc = _listSections[3].Count - 1;
            if (selectedItem.nSection == 3 && selectedItem.nRowIdx == nLastDoc) {
                // Prikaži sve dokumente launch
                if (CrossConnectivity.Current.IsConnected == false) {
                    await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                       _mUtils.translateString("Nema internet konekcije"), "OK");
                    return;
                }
                await _mUtils.getCaseList4UpdateFromFilter(string.Format("'{0}'", _ccn));
                _casePar = _mUtils._lstCasesToUpdate[0];
                await Navigation.PushAsync(new pageAllDocuments(_ccn, _casePar), false);
                return;
            }

            // Row index 10 is a fixed position, so in a section of eleven rows (indices 0 to 10)
            // the eleventh row opens the events page and rows 0 to 9 take the calendar branch.
            if (selectedItem.nSection == 2 && selectedItem.nRowIdx == 10) {
                // Prikaži sve radnje u predmetu launch
                if (CrossConnectivity.Current.IsConnected == false) {
                    await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                       _mUtils.translateString("Nema internet konekcije"), "OK");
                    return;
                }
                await _mUtils.getCaseList4UpdateFromFilter(string.Format("'{0}'", _ccn));
                _casePar = _mUtils._lstCasesToUpdate[0];
                await Navigation.PushAsync(new pageAllEvents(_ccn, _casePar), false);
                return;
            }


            // Tracks which calendar step was reached; the catch logs it with the exception
            // message.
            string sTestError = "start";
            try {
                if (selectedItem.nSection == 2 && selectedItem.nRowIdx < 10) {
                    // RADNJE -> CALENDAR update Xamarin

                    DateTime dtEvent = _mUtils.getDateTimeFromRadnje(selectedItem.formatedTxt.ToString());
                    // The date is parsed from the row text; a row dated before now returns without
                    // any message.
                    if (dtEvent < DateTime.Now) {
                        // calendar does'n take events in past
                        return;
                    }
                    // The result of this request step is not used; the status is checked again
                    // right after and decides what happens.
                    await GetPermissionsForCalendar();
                    var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);
                    // When the status is Denied no new request is made; the user gets a
                    // platform-specific alert naming where the setting can be changed, then the
                    // method returns.
                    if (status == PermissionStatus.Denied) {
                        if (Device.RuntimePlatform == Device.iOS) {
                            await DisplayAlert(_mUtils.translateString("Pristup kalendaru"),
                                               _mUtils.translateString("Ovoj aplikaciji je zabranjen pristup kalendaru.") + "\n" +
                                               _mUtils.translateString("Postavke možete promijeniti na:\n Settings -> Privacy -> Calendars"), "OK");
                        }
                        if (Device.RuntimePlatform == Device.Android) {
                            // The Android settings path is chosen by the two-letter UI language:
                            // bs, hr and sr each get their own menu names, any other language
                            // keeps the English path.
                            string sLangId = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                            string sPath = "Settings -> Apps -> PelroLin -> Permissions";
                            if (sLangId.Equals("bs", StringComparison.CurrentCultureIgnoreCase))
                                sPath = "Postavke -> Upravljanje aplikacijama -> PelroLin -> Dozvole";
                            if (sLangId.Equals("hr", StringComparison.CurrentCultureIgnoreCase))
                                sPath = "Postavke -> Aplikacije -> PelroLin -> Dopuštenja";
                            if (sLangId.Equals("sr", StringComparison.CurrentCultureIgnoreCase))
                                sPath = "Podešavanja -> Aplikacije -> PelroLin -> Dozvole";
                            await DisplayAlert(_mUtils.translateString("Pristup kalendaru"),
                                               _mUtils.translateString("Ovoj aplikaciji je zabranjen pristup kalendaru.") + "\n" +
                                               _mUtils.translateString("Postavke možete promijeniti na:") + "\n" + sPath, "OK");
                        }
                        return;
                    }
                    // Any other status that is not Granted gets one more request; if it is still
                    // not Granted the method returns without a message.
                    if (status != PermissionStatus.Granted) {
                        await CrossPermissions.Current.RequestPermissionsAsync(Permission.Calendar);
                        status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);
                        if (status != PermissionStatus.Granted) {
                            return;
                        }
                    }
                    // Remembered so OnAppearing can re-read this row's calendar icon when the page
                    // shows again after the calendar.
                    nActiveCalendarForItem = selectedItem.nRowIdx;
                    // A right image equal to the marked-calendar constant means an event is
                    // already stored for this row, so its IDs and row number are read from the
                    // database and passed to UpdateCalData; otherwise a new event is inserted.
                    if (selectedItem.ImageRight.Equals(cConstants._sCalendarMarked)) {
                        // edit event
                        sTestError = "edit postojeceg";
                        string sEventIdFromDB = await _mUtils.getCalendarEventIDDB(_ccn, dtEvent);
                        // Same lookup as the line above but with true as third argument; its
                        // result is the second ID that UpdateCalData receives.
                        string sEventExtIdFromDB = await _mUtils.getCalendarEventIDDB(_ccn, dtEvent, true);
                        int nEventIdx = await _mUtils.getCalendarRowIDDB(_ccn, dtEvent);
                        DateTime dtInitDate = _mUtils.getDateTimeFromRadnje(selectedItem.formatedTxt.ToString());
                        DependencyService.Get<ICaseCalendar>().UpdateCalData(sEventIdFromDB, sEventExtIdFromDB, nEventIdx, _ccn, dtInitDate);
                    } else {
                        // insert event
                        sTestError = "upis novog";
                        // The new event takes its external ID from the case line stored under
                        // _alternativeTxtInCasesList and its title from the line stored under SUD.
                        string sEventExtId = await _mUtils.getCaseSecLineFromDB(_ccn, cConstants._alternativeTxtInCasesList);
                        string sTitle = await _mUtils.getCaseSecLineFromDB(_ccn, "SUD");
                        // A return value of 1 from InsertNewCalData is logged as an error row; no
                        // other value is checked.
                        if (DependencyService.Get<ICaseCalendar>().InsertNewCalData(_ccn, selectedItem.formatedTxt.ToString(), dtEvent, sTitle, sEventExtId) == 1) {
                            await _mUtils.insert2MobiErr("pageCase.Handle_Tapped(calendar)", "nema kalendara", "");
                        }
                    }
                    // Returning here keeps calendar rows from reaching the document branch below.
                    return;
                }
            }
            catch (Exception ex) {
                // An exception anywhere in the calendar branch is logged with the step name;
                // execution then goes on to the document test, which does not match section 2
                // rows.
                await _mUtils.insert2MobiErr("pageCase.Handle_Tapped(calendar)", string.Format("{0}", sTestError), ex.Message);
            }

            // Any document row except the final one; an empty right image means insertData saw no
            // item id for the row, so there is nothing to open and an alert is shown.
            if (selectedItem.nSection == 3 && selectedItem.nRowIdx != nLastDoc) {
                // DOKUMENTI -> OPEN DOC
                if (string.IsNullOrEmpty(selectedItem.ImageRight)) {
                    await DisplayAlert(_mUtils.translateString("Pregled dokumenta"),
                                       _mUtils.translateString("Dokument nije raspoloživ za pregled."), "OK");
                    return;
                }
                if (CrossConnectivity.Current.IsConnected == false) {
                    await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                       _mUtils.translateString("Nema internet konekcije"), "OK");
                    return;
                }
                // Storage permission must be granted before a document download; a false result
                // ends the tap silently.
                if (await GetPermissionsForDoc() == false)
                    return;

                // A centred, enlarged spinner replaces the whole page content while the download
                // runs; both result paths below fall through to the lines that put the saved
                // content back.
                AbsoluteLayout overlay = new AbsoluteLayout();
                var indicator = new ActivityIndicator {
                    IsEnabled = true,
                    IsVisible = true,
                    IsRunning = true,
                    Scale = 2.5
                };
                AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.PositionProportional);
                AbsoluteLayout.SetLayoutBounds(indicator,
                                               new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                overlay.Children.Add(indicator);
                _mainOverlay = Content;
                Content = overlay;

                // A non-zero result from getCaseParams shows an access error and skips the
                // download.
                int iRet = await _mUtils.getCaseParams(_ccn);
                if (iRet != 0) {
                    await DisplayAlert(_mUtils.translateString("Pregled dokumenta"), _mUtils.translateString("Greška u pristupu dokumentu"), "OK");
                } else {
                    // An empty result from downloadDocLen counts as success; any other text is
                    // shown as a message, except that text containing the no-SD-card marker is
                    // replaced by a fixed write-problem message passed through translate2Cyrillyc.
                    string sRet = await _mUtils.downloadDocLen(selectedItem.doc_link);
                    if (string.IsNullOrEmpty(sRet) == false) {
                        if (sRet.Contains(cConstants._sErrorNoSDCard)) {
                            string sTxt = _mUtils.translate2Cyrillyc("Problem prilikom pisanja dokumenta u memoriju.");
                            await DisplayAlert(_mUtils.translateString("Pregled dokumenta"), sTxt, "OK");
                        } else
                            await DisplayAlert(_mUtils.translateString("Pregled dokumenta"), sRet, "OK");
                    }
                }
                overlay.Children.Remove(indicator);
                Content = _mainOverlay;
            }
        }

        /// <summary>
        /// Returns true when the final calendar status is Granted or Unknown and false otherwise or
        /// on an exception. Unknown triggers one request and a re-check that must give Granted; any
        /// other non-granted status triggers a rationale query, whose result is discarded, and a
        /// request whose dictionary result, when it has the calendar key, replaces the status.
        /// Example: Denied at first, request result Granted, returns true; a result without the key
        /// leaves Denied, returns false.
        /// </summary>
        async Task<bool> GetPermissionsForCalendar() {
            try {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);
                if (status == PermissionStatus.Unknown) {
                    await CrossPermissions.Current.RequestPermissionsAsync(Permission.Calendar);
                    status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);
                    if (status != PermissionStatus.Granted) {
                        return false;
                    }
                }
                if (status != PermissionStatus.Granted) {
                    await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Calendar);
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Calendar);
                    if (results.ContainsKey(Permission.Calendar))
                        status = results[Permission.Calendar];
                }
                if (status != PermissionStatus.Granted && status != PermissionStatus.Unknown) {
                    return false;
                }
            } catch (Exception ex) {
                await _mUtils.insert2MobiErr("pageCase.GetPermissionsForCalendar", "", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as GetPermissionsForCalendar, applied to storage; here the caller does
        /// stop when it returns false.
        /// </summary>
        async Task<bool> GetPermissionsForDoc() {
            try {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                if (status == PermissionStatus.Unknown) {
                    await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                    status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                    if (status != PermissionStatus.Granted) {
                        return false;
                    }
                }
                if (status != PermissionStatus.Granted) {
                    await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage);
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                    if (results.ContainsKey(Permission.Storage))
                        status = results[Permission.Storage];
                }
                if (status != PermissionStatus.Granted && status != PermissionStatus.Unknown) {
                    return false;
                }
            } catch (Exception ex) {
                await _mUtils.insert2MobiErr("pageCase.GetPermissionsForDoc", "", ex.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Rebuilds every section from one JSON string read from the database; bTakeOldData chooses
        /// which stored JSON is read and whether rows go into _listOldSections, with plain text
        /// only for comparison, or into _listSections, fully styled. Always returns 0; an exception
        /// is logged and stops the build, leaving the sections filled so far.
        /// </summary>
        async Task<int> insertData(bool bTakeOldData = false) {
            FormattedString fsCellTxt = new FormattedString();
            string sJsonString = await _mUtils.getSectionJsonFromDB(_ccn, "", bTakeOldData);

            // Medium is the fallback size; iOS uses Micro and Android Small, so each platform
            // shows its own size.
            double fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            string sLastUpdateDate = "";
            switch (Device.RuntimePlatform) {
                case Device.iOS:
                    fontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                    break;
                case Device.Android:
                    fontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    break;
            }

            // Only the list being rebuilt is cleared; both lists have seven groups, so the bound
            // taken from _listSections also fits _listOldSections.
            for (int idxSection = 0; idxSection < _listSections.Count; idxSection++) {
                if (bTakeOldData)
                    _listOldSections[idxSection].Clear();
                else
                    _listSections[idxSection].Clear();
            }

            try {
                // The parsed JSON is held by the helper, so this call must come before
                // getCaseSectionValues and isOldJsonEmpty in the loop.
                _mUtils.setJsonString(sJsonString);
                int idx = 0;

                for (int i = 0; i < saSectionsJson.Length; i++) {
                    List<cConstants.strucSectionData> mJsonSection = _mUtils.getCaseSectionValues(saSectionsJson[i], i);
                    // idx restarts at 0 in each section, which makes nRowIdx the row's position
                    // inside its own group.
                    idx = 0;

                    foreach (cConstants.strucSectionData item in mJsonSection) {
                        TextAlignment txtAlign = TextAlignment.Start;
                        fsCellTxt = new FormattedString() { };
                        string sRightImageName = "";
                        int rightImageSize = cConstants._nIconSizeInCaseForm;
                        int leftImgPadding = 0;
                        // A non-empty title becomes a bold title span followed by a bold colon.
                        if (string.IsNullOrEmpty(item.title) == false) {
                            fsCellTxt.Spans.Add(new Span() { Text = _mUtils.translateString(item.title), FontSize = fontSize, FontFamily = "Roboto-Black", FontAttributes = FontAttributes.Bold });
                            fsCellTxt.Spans.Add(new Span() { Text = ":", FontSize = fontSize, FontFamily = "Roboto-Black", FontAttributes = FontAttributes.Bold });
                        }
                        // The space goes in only when text already exists, so an item with no
                        // title starts directly with its value and has no leading colon or space.
                        if (string.IsNullOrEmpty(fsCellTxt.ToString()) == false) {
                            fsCellTxt.Spans.Add(new Span() { Text = " ", FontSize = fontSize, FontFamily = "Roboto-Regular" });
                        }
                        if (string.IsNullOrEmpty(item.value) == false) {
                            fsCellTxt.Spans.Add(new Span() { Text = _mUtils.translateString(item.value), FontSize = fontSize, FontFamily = "Roboto-Regular" });
                        }
                        // Plain text of the row, used for search matching and link-row detection;
                        // with an empty title the leading colon is trimmed, so a value X gives "
                        // X", and with an empty value only the untranslated title is kept.
                        string sOrigionalTxt = string.Format("{0}: {1}", _mUtils.translateString(item.title), item.value);
                        sOrigionalTxt = sOrigionalTxt.TrimStart(':');
                        if (item.value.Length == 0) {
                            sOrigionalTxt = item.title;
                        }

                        // When the language id is C the spans are rebuilt from text passed through
                        // translate2Cyrillyc, except the value of the row titled Broj predmeta,
                        // which is kept unchanged.
                        if (cConstants._selectedLangId.Equals("C", StringComparison.OrdinalIgnoreCase)) {
                            string sC1 = _mUtils.translate2Cyrillyc(_mUtils.translateString(item.title));
                            string sC2 = item.title.Equals("Broj predmeta", StringComparison.OrdinalIgnoreCase)
                                ? item.value
                                : _mUtils.translate2Cyrillyc(item.value);
                            fsCellTxt = new FormattedString() {};
                            if (string.IsNullOrEmpty(sC1) == false) {
                                fsCellTxt.Spans.Add(new Span() {Text = sC1, FontSize = fontSize, FontFamily = "Roboto-Black", FontAttributes = FontAttributes.Bold});
                                fsCellTxt.Spans.Add(new Span() {Text = ":", FontSize = fontSize, FontFamily = "Roboto-Black", FontAttributes = FontAttributes.Bold});
                            }
                            if (string.IsNullOrEmpty(fsCellTxt.ToString()) == false) {
                                fsCellTxt.Spans.Add(new Span() {Text = " ", FontSize = fontSize, FontFamily = "Roboto-Regular"});
                            }
                            if (string.IsNullOrEmpty(sC2) == false) {
                                fsCellTxt.Spans.Add(new Span() {Text = sC2, FontSize = fontSize, FontFamily = "Roboto-Regular"});
                            }
                        }

                        // Old rows keep only text and default colours, because they are used only
                        // for the text comparison below.
                        if (bTakeOldData) {
                            _listOldSections[i].Add(new classCase() {
                                formatedTxt = fsCellTxt,
                                bckColor = cConstants._caseCellBackColor,
                                txtColor = cConstants._caseCellTxtColor
                            });
                        } else {
                            // When old JSON exists, a row whose text matches no old row in the
                            // same section gets the updated background; unchanged rows keep the
                            // default, and with no old JSON no row is highlighted.
                            Color colBack = cConstants._caseCellBackColor;
                            if (_mUtils.isOldJsonEmpty() == false) {
                                if (_listOldSections[i].FindIndex(obj => obj.formatedTxt.ToString().Equals(fsCellTxt.ToString())) == -1) {
                                    colBack = cConstants._caseCellDataBackColorUpdated;
                                }
                            }
                            Color txtColor=cConstants._colorAppBlue;
                            // A search hit replaces the updated background with the search
                            // background.
                            if (!string.IsNullOrEmpty(_sSearchTerm) && _mUtils.isSearchPhraseInside(sOrigionalTxt, _sSearchTerm)) {
                                colBack = cConstants._caseCellBackColorSearched;
                            }
                            // Rows whose plain text starts with the translated Prikaži sve become
                            // link rows: bold upper-case title, centred, yellow background, more
                            // icon on the right and matching left padding; this runs after the
                            // search check, so it overrides that colour too.
                            if (sOrigionalTxt.StartsWith(_mUtils.translateString("Prikaži sve"), StringComparison.OrdinalIgnoreCase)) {
                                fsCellTxt = new FormattedString() { };
                                fsCellTxt.Spans.Add(new Span() {Text = _mUtils.translateString(item.title).ToUpper(), FontSize = fontSize, FontAttributes = FontAttributes.Bold});
                                txtColor = cConstants._colorAppBlue;
                                txtAlign = TextAlignment.Center;
                                colBack = cConstants._colorAppYellow;
                                sRightImageName = "iconMore.png";
                                rightImageSize = leftImgPadding = cConstants._nIconSizeInCaseForm; 
                            }

                            // Document rows other than link rows get a document icon on the left;
                            // the view icon on the right and doc_link both come from item.id, and
                            // an empty id leaves the right image empty, which Handle_Tapped reads
                            // as not available.
                            if (i == 3 &&
                                !fsCellTxt.ToString().StartsWith(_mUtils.translateString("Prikaži sve"), StringComparison.OrdinalIgnoreCase)) {
                                sRightImageName = "";
                                if (string.IsNullOrEmpty(item.id) == false) {
                                    sRightImageName = "iconPrikazi.png";
                                }
                                _listSections[i].Add(new classCase() {
                                    formatedTxt = fsCellTxt,
                                    bckColor = colBack,
                                    txtColor = txtColor,
                                    ImageRight = sRightImageName,
                                    ImageLeft = "iconDocument.png",
                                    imageLeftSize = cConstants._nIconSizeInCaseForm,
                                    nSection = i, nRowIdx = idx, doc_link = item.id,
                                    nImageLeftPadding = cConstants._nIconSizeInCaseForm
                                });
                            } else if (i == 2 && !fsCellTxt.ToString().StartsWith(_mUtils.translateString("Prikaži sve"), StringComparison.OrdinalIgnoreCase)) {
                                DateTime dtActDateTime = _mUtils.getDateTimeFromRadnje(fsCellTxt.ToString());
                                // The right icon of a dated row is the calendar image name stored
                                // for this case and row text; an empty name gives a right image
                                // size of 0.
                                sRightImageName = await _mUtils.getCalendarImageNameFromRadnje(_ccn, fsCellTxt.ToString());

                                int nRightImageSize = string.IsNullOrEmpty(sRightImageName)
                                    ? 0
                                    : cConstants._nIconSizeInCaseForm;
                                _listSections[i].Add(new classCase() {
                                    formatedTxt = fsCellTxt,
                                    bckColor = colBack,
                                    txtColor = txtColor,
                                    nSection = i,
                                    nRowIdx = idx,
                                    ImageRight = sRightImageName,
                                    imageRightSize = nRightImageSize,
                                    nImageLeftPadding = 0
                                });
                            } else if (i == 4) {
                                // Status rows are split into lines; a line without a colon stays
                                // one regular span, a line with a colon gets its first part in
                                // bold with a colon appended and the remaining parts in regular
                                // text, so "Status: X" shows a bold "Status:" and then " X".
                                string firstLine = fsCellTxt.ToString();
                                FormattedString fsTmp = new FormattedString();
                                using (StringReader reader = new StringReader(firstLine)) {
                                    string line;
                                    while ((line = reader.ReadLine()) != null) {
                                        if (line.IndexOf(":", StringComparison.CurrentCultureIgnoreCase) == -1) {
                                            fsTmp.Spans.Add(new Span() { Text = line, FontSize = fontSize, FontFamily = "Roboto-Regular" });
                                        } else {
                                            string[] sLineparts = line.Split(':');
                                            if (sLineparts.Length > 0) {
                                                fsTmp.Spans.Add(new Span() { Text = sLineparts[0] + ":", FontSize = fontSize, FontAttributes = FontAttributes.Bold, FontFamily = "Roboto-Black" });
                                            }
                                            for (int j = 1; j < sLineparts.Length; j++) {
                                                fsTmp.Spans.Add(new Span() { Text = sLineparts[j], FontSize = fontSize, FontFamily = "Roboto-Regular" });
                                            }
                                        }
                                        // A newline span follows every line, so the cell text ends
                                        // with a line break.
                                        fsTmp.Spans.Add(new Span() {Text= Environment.NewLine});
                                    }
                                }
                                _listSections[i].Add(new classCase() {
                                    formatedTxt = fsTmp,
                                    txtAlign = txtAlign,
                                    bckColor = colBack,
                                    txtColor = txtColor,
                                    nSection = i,
                                    nRowIdx = idx,
                                    nImageLeftPadding=0
                                });
                            } else if (i == 5 || i == 6) {
                                // The first character of the text picks the left icon: 0, or any
                                // non-digit since TryParse then leaves 0, gives iconStranka, 1
                                // gives iconDocumentOsnovi and 2 gives iconLink, both with padding
                                // of one and a half icon sizes (an icon size of 20 gives 30); any
                                // other digit leaves no icon.
                                string sLeftImageName = "";
                                int iIconNum = 0;
                                int nLeftImageSize = cConstants._nIconSizeInCaseForm;
                                int nPartiesMesuresImageSize = cConstants._nIconSizeInCaseForm;
                                if (string.IsNullOrEmpty(fsCellTxt.ToString()) == false) {
                                    int.TryParse(fsCellTxt.ToString().Substring(0, 1), out iIconNum);
                                }
                                // The text shown starts after the first two characters and is
                                // trimmed at the start, so "1 X" shows "X"; text shorter than two
                                // characters shows nothing.
                                string sTxt = fsCellTxt.ToString().Length < 2 ? "" : fsCellTxt.ToString().Substring(2).TrimStart();
                                switch (iIconNum) {
                                    case 0:
                                        sLeftImageName = "iconStranka.png";
                                        break;
                                    case 1:
                                        sLeftImageName = "iconDocumentOsnovi.png";
                                        nLeftImageSize = (int)(nLeftImageSize * 1.5);
                                        break;
                                    case 2:
                                        sLeftImageName = "iconLink.png";
                                        nLeftImageSize = (int)(nLeftImageSize * 1.5);
                                        break;
                                    default:
                                        break;
                                }
                                fsCellTxt = new FormattedString() {};
                                fsCellTxt.Spans.Add(new Span() {Text = sTxt, FontSize = fontSize, FontFamily = "Roboto-Regular"});
                                _listSections[i].Add(new classCase() {
                                    formatedTxt = fsCellTxt,
                                    txtAlign = txtAlign,
                                    bckColor = colBack,
                                    txtColor = txtColor,
                                    nSection = i,
                                    nRowIdx = idx,
                                    ImageLeft = sLeftImageName,
                                    imageLeftSize = nPartiesMesuresImageSize,
                                    nImageLeftPadding = nLeftImageSize});
                            } else {
                                // Reached by sections 0 and 1 and by link rows of sections 2 and
                                // 3; the right image size is set to 0 except for those sections or
                                // for text starting with the upper-case translated Prikaži sve.
                                rightImageSize = cConstants._nIconSizeInCaseForm;
                                if (i != 2 && i != 3 &&
                                !fsCellTxt.ToString().StartsWith(_mUtils.translateString("Prikaži sve").ToUpper(), StringComparison.CurrentCultureIgnoreCase)) {
                                    rightImageSize = 0;
                                }
                                _listSections[i].Add(new classCase() {
                                    formatedTxt = fsCellTxt,
                                    txtAlign = txtAlign,
                                    bckColor = colBack,
                                    txtColor = txtColor,
                                    nSection = i,
                                    nRowIdx = idx,
                                    ImageRight = sRightImageName,
                                    imageRightSize = rightImageSize,
                                    imageLeftSize = leftImgPadding,
                                    nImageLeftPadding = leftImgPadding
                                });
                            }
                        }
                        // After every current row the last added row is checked; each row with the
                        // updated background replaces the scroll target, so the last such row in
                        // the whole build wins.
                        if (bTakeOldData == false && _listSections[i].Count > 0) {
                            classCase mCase = _listSections[i][_listSections[i].Count - 1]; //last inserted
                            if (mCase.bckColor == cConstants._caseCellDataBackColorUpdated) {
                                //this row would be used for postition row
                                _objScrollTo = mCase;
                            }
                        }
                        idx += 1;
                    }

                    //CASE -> LAST UPDATE date
                    if (bTakeOldData == false && i == 0) {
                        // After the items of section 0, and only for current data, an extra row
                        // with the last local update time is appended; DoCase compares the text of
                        // this last row before and after a refresh.
                        fsCellTxt = new FormattedString();

                        // The blank-date constant shows the translated word for never; any other
                        // value is parsed as yyMMddHHmmss and shown as dd.MM.yyyy. HH:mm:ss.
                        sLastUpdateDate = await _mUtils.getCaseLastLocalUpdateDate(_ccn);
                        try {
                            if (sLastUpdateDate.Equals(cConstants._blankDate)) {
                                sLastUpdateDate = _mUtils.translateString("nikada");
                            } else {
                                DateTime dtUpdate = DateTime.ParseExact(sLastUpdateDate, "yyMMddHHmmss", CultureInfo.InvariantCulture);
                                sLastUpdateDate = dtUpdate.ToString("dd.MM.yyyy. HH:mm:ss");
                            }
                        } catch (Exception ex) {
                            // A value that fails to parse is logged with its raw text and then
                            // shown as never instead.
                            await _mUtils.insert2MobiErr("pageCase.insertData", string.Format("bTakeOldData = {0}, inputDate=[{1}]",bTakeOldData.ToString(), sLastUpdateDate), ex.Message);
                            sLastUpdateDate = _mUtils.translateString("nikada");
                        }
                        fsCellTxt.Spans.Add(new Span() {
                            Text = string.Format("{0}:\n ", _mUtils.translateString("Zadnje ažuriranje")),
                            FontAttributes = FontAttributes.Bold, FontSize = fontSize, FontFamily= "Roboto-Black"
                        });
                        fsCellTxt.Spans.Add(new Span() { Text = sLastUpdateDate, FontSize = fontSize });

                        _listSections[i].Add(new classCase() { formatedTxt = fsCellTxt,
                                                                txtColor=Color.White,
                                                                bckColor=cConstants._colorAppTurquoise,
                                                                ImageLeft = "iconInfo.png",
                                                                imageLeftSize = cConstants._nIconSizeInCaseForm,
                                                                imageRightSize = cConstants._nIconSizeInCaseForm,
                                                                txtAlign = TextAlignment.Center
                        });
                    }
                }
            } catch (Exception ex) {
                // Logs the mode and the last update text reached; sections not yet built stay
                // empty after the clear above.
                await _mUtils.insert2MobiErr("pageCase.insertData", string.Format("bTakeOldData = {0}, ", bTakeOldData.ToString()) + string.Format("DB last update date: {0}", sLastUpdateDate), ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// True from the constructor until the first OnAppearing build, false from then on.
        /// </summary>
        bool _ExecuteOnce;
        /// <summary>
        /// Row of section 2 last sent to the calendar, or -1 when none is waiting for an icon
        /// refresh.
        /// </summary>
        int nActiveCalendarForItem = -1;

        /// <summary>
        /// Rows bound to the ListView, one group per saSectionsJson entry.
        /// </summary>
        List<groupCase> _listSections = new List<groupCase>();
        /// <summary>
        /// Rows built from the previous JSON, kept only so new rows can be compared with them.
        /// </summary>
        List<groupCase> _listOldSections = new List<groupCase>();

        /// <summary>
        /// Text of the last-update row before a refresh, compared by DoCase with the text after it.
        /// </summary>
        string _sLastUpdateDate = "";
        /// <summary>
        /// Rows whose plain text contains this phrase, as judged by isSearchPhraseInside, get the
        /// search background.
        /// </summary>
        string _sSearchTerm = "";
        string _Title = "";

        /// <summary>
        /// Saves the last-update row text, clears and refills the helper's update list for this
        /// case, posts the request, rebuilds the rows and colours the last-update row: same text as
        /// before gives the not-updated colour, any change gives the updated colour.
        /// </summary>
        async Task DoCase() {
            try {
                // The last row of section 0 is the last-update row appended by insertData; if it
                // cannot be read the error is logged and the previous stored text is kept.
                _sLastUpdateDate = _listSections[0][_listSections[0].Count - 1].formatedTxt.ToString();
            } catch (Exception ex) {
                await _mUtils.insert2MobiErr("pageCase.DoCase", "", ex.Message);
            }
            _mUtils._lstCasesToUpdate.Clear();
            await _mUtils.getCaseList4UpdateFromFilter(string.Format("'{0}'", _ccn));
            _casePar = _mUtils._lstCasesToUpdate[0];
            await httpCase(_casePar);
            // This rebuild also covers statuses for which httpCase only stores the new update date
            // without rebuilding.
            await insertData();

            string sLastUpdateDateNew = _listSections[0][_listSections[0].Count - 1].formatedTxt.ToString();
            if (_sLastUpdateDate.Equals(sLastUpdateDateNew)) {
                _listSections[0][_listSections[0].Count - 1].bckColor = cConstants._caseCellBackColorNotUpdated;
            } else {
                _listSections[0][_listSections[0].Count - 1].bckColor = cConstants._caseCellBackColorUpdated;
            }
            listView.ItemsSource = null;
            // Rebinding is needed for the new background of the last-update row to show.
            listView.ItemsSource = _listSections;
        }

        /// <summary>
        /// Set at the start of each httpCase call; sendUpdateStatistic reports the seconds elapsed
        /// since then.
        /// </summary>
        DateTime _updateDateTimeStart = DateTime.Now;
        /// <summary>
        /// Posts the case request and returns a code as text: the updateDBFromJson result when new
        /// JSON was stored, "0" for any other OK response, "-1" for a non-OK status or an error,
        /// "-3" for a cancelled request.
        /// </summary>
        public async Task<string> httpCase(cConstants.requestData par) {

            string apiURL = cConstants._sApiUrl;
            string sUrl = string.Format("{0}oGetCaseData_V2",apiURL);

            _updateDateTimeStart = DateTime.Now;
            using (_client = new HttpClient()) { 
                // A party id containing no quote is wrapped in single quotes, so 12 is sent as
                // '12'.
                if (par.prt_id.IndexOf("'", StringComparison.OrdinalIgnoreCase) == -1) {
                    par.prt_id = string.Format("'{0}'", par.prt_id);
                }
                // The language id C is sent as Sc; every other id is sent unchanged.
                string sLangId = cConstants._selectedLangId;
                if (sLangId.Equals("C", StringComparison.OrdinalIgnoreCase))
                    sLangId = "Sc";
                // Only one way of identifying is sent: with an empty wacc the ccn field is blanked
                // and username and password go out, otherwise username and password are blanked.
                if (string.IsNullOrEmpty(par.wacc)) {
                    par.ccn = "";
                } else {
                    par.password = "";
                    par.username = "";
                }
                // p_last_update is always the blank-date constant, whatever the case's stored
                // update date is.
                var formParameters = new Dictionary<string, string> {
                    { "usrnme", par.username },
                    { "pass", par.password },
                    { "ccn", par.ccn },
                    { "wacc", par.wacc },
                    { "p_language", sLangId },
                    { "p_case_id", par.case_id.ToString() },
                    { "p_phase_id", par.phase_id.ToString() },
                    { "p_prts", par.prt_id},
                    { "p_last_update", cConstants._blankDate },
                    { "p_client_info", cConstants._version },
                };
                FormUrlEncodedContent formContent = new FormUrlEncodedContent(formParameters);
                // A custom Application header with the value json is added to the form content.
                formContent.Headers.Add("Application", "json");

                try {
                    // The timeout comes from a constant; the token created next never cancels, so
                    // the timeout is the only cause of cancellation.
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsCaseUpdateSec);
                    CancellationToken ct = new CancellationToken();
                    HttpResponseMessage response = await _client.PostAsync(sUrl, formContent, ct);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                        string responseContent = "";
                        using (Stream stream = await response.Content.ReadAsStreamAsync()) {
                            using (StreamReader reader = new StreamReader(stream)) {
                                responseContent = reader.ReadToEnd();
                            }
                        }
                        // The status is read from between status tags; an empty status changes
                        // nothing in the database and the call still returns "0".
                        _sUpdateStatus = _mUtils.ExtractStringBetweenTags(responseContent, "status");
                        if (_sUpdateStatus.Length > 0) {
                            // Status RE4 stops the refresh indicator, shows an alert, stores the
                            // archived status for the case and pops the page.
                            if (_sUpdateStatus.Equals("RE4", StringComparison.CurrentCultureIgnoreCase)) {
                                IsRefreshing = false;
                                string sMsg = string.Format("{0} {1} {2}", _mUtils.translateString("Predmet"), _ccn, _mUtils.translateString("je arhiviran i nije raspoloživ za pregled."));
                                await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"), sMsg, "OK");
                                await _mUtils.SetCaseStatusInDB(_ccn, cConstants._sArchivedNow);
                                await Navigation.PopAsync(false);
                            }
                            // The start date from the response becomes either the new local update
                            // date or an argument to updateDBFromJson.
                            string sStartDate = _mUtils.ExtractStringBetweenTags(responseContent, "start_date");
                            // Only UC and UF carry data: non-empty JSON is written through
                            // updateDBFromJson, the rows are rebuilt and its result is returned;
                            // empty JSON leaves the stored update date as it was and returns "0".
                            if (_sUpdateStatus == "UC" || _sUpdateStatus == "UF") {
                                string sJson = _mUtils.ExtractStringBetweenTags(responseContent, "json");
                                if (sJson.Length > 0) {
                                    int ret = await _mUtils.updateDBFromJson(_sUpdateStatus, sJson, sStartDate, par.case_id, par.phase_id);
                                    await insertData();
                                    return ret.ToString();
                                }
                            } else {
                                // Every other status only records the new local update date.
                                await _mUtils.setCaseLastLocalUpdateDate(_ccn, sStartDate);
                            }
                        }
                        //update statistic
                        if (cConstants._bSendStat4ShowAll) {
                            sendUpdateStatistic("update one case");
                        }
                        return "0";
                    } else {
                        // A non-OK status is logged with the case key and the status code, and -1
                        // is returned.
                        await _mUtils.insert2MobiErr("pageCase.httpCase http", string.Format("ccn: {0}", par.ccn), response.StatusCode.ToString());
                        return "-1";
                    }
                } catch (Exception ex) {
                    // A timed-out request surfaces as a cancellation with this exact message; it
                    // returns -3 and writes no error row.
                    if (string.Equals(ex.Message, "A task was canceled.")) {
                        return "-3";
                    } else {
                        // The inner exception message is added to the log when there is one;
                        // otherwise an empty text goes in its place.
                        string sInnerEx = ex.InnerException == null || string.IsNullOrEmpty(ex.InnerException.Message) ? "" : ex.InnerException.Message;
                        await _mUtils.insert2MobiErr("pageCase.httpCase ex", string.Format("ccn: {0}", par.ccn), string.Format("Msg: {0}, InnerMsg: {1}", ex.Message, sInnerEx));
                    }
                    return "-1";
                }
            }
        }

        /// <summary>
        /// Posts one log record for a single-case update: seconds since _updateDateTimeStart with
        /// three decimals in invariant culture as p_result, and a comment with two decimals, the
        /// status tag and the case key; 2.3456 seconds gives "2.346" and "Sec: 2.35". The response
        /// is not read; errors other than cancellation are logged and 0 is returned.
        /// </summary>
        async Task<int> sendUpdateStatistic(string pAction)
        {
            TimeSpan ts = DateTime.Now - _updateDateTimeStart;
            double timeInSecs = ts.TotalSeconds;
            string sStatus = $"[{_sUpdateStatus} = 1]";
            string sComments = $"Sec: {ts.TotalSeconds:#0.00} # Cases: 1 # Status: {sStatus}, ccn = {_ccn}";
            string sUserName = _mUtils.getAccUsername();
            string sParams = $"Username: {sUserName}";
            // An empty account username is reported as wacc only instead of a username.
            if (sUserName.Length == 0)
            {
                sParams = "wacc only";
            }

            string apiURL = cConstants._sApiUrl;
            string sUrl = $"{apiURL}oInsertMobiLog";
            using (_client = new HttpClient())
            {
                var formParameters = new Dictionary<string, string> {
                    { "p_client_info", cConstants._version },
                    { "p_action", pAction},
                    { "p_result", timeInSecs.ToString("#0.000",CultureInfo.InvariantCulture) },
                    { "p_params", sParams},
                    { "p_comments", sComments}
                };
                FormUrlEncodedContent formContent = new FormUrlEncodedContent(formParameters);
                formContent.Headers.Add("Application", "json");
                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsSendStatSec);
                    CancellationToken ct = new CancellationToken();
                    await _client.PostAsync(sUrl, formContent, ct);
                }
                catch (Exception ex)
                {
                    // Getting HTTP timout 
                    if (!ex.Message.Equals("A task was canceled.", StringComparison.OrdinalIgnoreCase))
                    {
                        await _mUtils.insert2MobiErr("pageCase.sendUpdateStatistic", "", ex.Message);
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// Each read of the property creates a new Command; without a connection the indicator is
        /// turned off at once and only an alert is shown.
        /// </summary>
        public ICommand RefreshCommand {
            get {
                return new Xamarin.Forms.Command(async () => {
                    if (CrossConnectivity.Current.IsConnected == false)
                    {
                        IsRefreshing = false;
                        await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                            _mUtils.translateString("Nema internet konekcije"), "OK");
                        return;
                    }
                    IsRefreshing = true;
                    // IsRefreshing stays true for the whole DoCase call, including its rebuild,
                    // and is set back to false afterwards.
                    await DoCase();
                    IsRefreshing = false;
                });
            }
        }

        /// <summary>
        /// The push count is read before acting: turning on subscribes only when the case is not in
        /// the table yet, turning off unsubscribes only when it is, so a switch set to match the
        /// table, as OnAppearing does, leads to no call if this handler runs.
        /// </summary>
        protected async void Notification_Toggled(object sender, ToggledEventArgs e) {
            int nCountInsertedInPush = await _mUtils.pushIsCaseInPushTable(_ccn);
            // Turning notifications on requires stored case JSON. If there is none, the case is
            // downloaded first; while the JSON stays empty nothing is subscribed and the switch goes back off.
            if (switchNotification.IsToggled == true) {
                if (nCountInsertedInPush == 0) {
                    int nDBEmpty = await _mUtils.IsDBJsonEmpty(_ccn);
                    if (nDBEmpty == 1) {
                        if (CrossConnectivity.Current.IsConnected == false) {
                            IsRefreshing = false;
                            switchNotification.IsToggled = false;
                            await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                               _mUtils.translateString("Nema internet konekcije"), "OK");
                            return;
                        }
                        IsRefreshing = true;
                        await DoCase();
                        IsRefreshing = false;
                        if (await _mUtils.IsDBJsonEmpty(_ccn) == 1) {
                            switchNotification.IsToggled = false;
                            await DisplayAlert(_mUtils.translateString("Ažuriranje podataka"),
                                _mUtils.translateString("Predmet mora biti ažuriran prije uključivanja ove opcije"), "OK");
                            return;
                        }
                    }
                    // IsBusy is set around the subscribe call; a negative result turns the switch
                    // back off.
                    IsBusy = true;
                    if (await _mUtils.pushInsertCase_V2(_ccn) < 0) {
                        switchNotification.IsToggled = false;
                    }
                    IsBusy = false;
                }
            } else {
                // Unsubscribing passes -1 for both numeric arguments.
                if (nCountInsertedInPush > 0) {
                    IsBusy = true;
                    await _mUtils.pushUnsubscribeCase(_ccn, -1, -1);
                    IsBusy = false;
                }
            }
        }
    }
}

/*
 * Loads a court case's list of actions from the web service and shows each one as a bold label
 * followed by regular text in a list view. When the page appears, it sets the bar title to an
 * updating text, sets IsRefreshing, and awaits DoAllEvenrs. That method runs httpAllEvents and
 * then rebinds the list. httpAllEvents fills the shared _lstDataRows and may also cache the raw
 * JSON for cases in the push table. sendUpdateStatistic then reads the same list and the start
 * time that httpAllEvents recorded to post a timing log.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PCLStorage;
using PelroLin.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PelroLin
{
    public partial class pageAllEvents : ContentPage
    {
        /// <summary>
        /// The same list instance is kept for the page's lifetime and is cleared and refilled on
        /// each load. The ListView only sees the new rows when ItemsSource is reassigned.
        /// </summary>
        List<cConstants.gridSimpleDataRow> _lstDataRows = new List<cConstants.gridSimpleDataRow>();
        cUtils _mUtils = new cUtils();
        string _ccn;
        bool _isRefreshing;
        /// <summary>
        /// Set again at the start of every httpAllEvents call, so sendUpdateStatistic measures only
        /// the latest request.
        /// </summary>
        DateTime _updateDateTimeStart = DateTime.Now;
        string _sUpdateStatus = "?";
        cConstants.requestData _parAPI;
        /// <summary>
        /// Replaced by a new HttpClient in each using block, in both httpAllEvents and
        /// sendUpdateStatistic.
        /// </summary>
        HttpClient _client;

        public pageAllEvents()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Only this constructor sets _parAPI and _ccn. OnAppearing passes _parAPI straight to
        /// httpAllEvents.
        /// </summary>
        public pageAllEvents(string ccn,cConstants.requestData par)
        {
            InitializeComponent();
            _parAPI = par;
            _ccn = ccn;
            listView.ItemsSource = _lstDataRows;
        }
		/// <summary>
		/// Runs on every appearance, so returning to this page fetches the actions again.
		/// </summary>
		protected override async void OnAppearing()
		{
			base.OnAppearing();
            DependencyService.Get<IOrientation>().setPortraitOrientation();

			App.nav.BarBackgroundColor = cConstants._colorAppBlue;
			App.nav.BarTextColor = Color.White;
            App.nav.CurrentPage.Title = _mUtils.translateString("Ažuriram radnje");
            IsRefreshing = true;
            await DoAllEvenrs();
            // The bar title goes back to the plain uppercase heading whether or not the load
            // succeeded.
            App.nav.CurrentPage.Title = _mUtils.translateString("Radnje").ToUpper();
       }

        /// <summary>
        /// Raises PropertyChanged on each set, so anything bound to it updates, even when the value
        /// is unchanged.
        /// </summary>
        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }
        /// <summary>
        /// Any result other than "0" shows the same communication alert, including "-3" for a
        /// timeout.
        /// </summary>
        async Task DoAllEvenrs()
        {
            if (await httpAllEvents(_parAPI) != "0")
                await DisplayAlert(_mUtils.translateString("Radnje"), _mUtils.translateString("Greška u internet komunikaciji"), "OK");
            // List<T> raises no collection-change events, so the view reloads only when
            // ItemsSource is set to null and then back to the list.
            listView.ItemsSource = null;
            listView.ItemsSource = _lstDataRows;
        }
        /// <summary>
        /// Service oGetAllEvents_V2, the sibling of pageAllParties.httpAllParties: each hearing is an
        /// array of {p, t, v} sections, shown as "date: text". Returns "0", "-1" on an error or "-3"
        /// on a timeout; IsRefreshing is cleared on every path.
        /// </summary>
        public async Task<string> httpAllEvents(cConstants.requestData par)
        {
            string BaseUri = string.Format("{0}oGetAllEvents_V2", cConstants._sApiUrl);
            // Language id "C" goes to the service as "Sc". Every other id is sent unchanged.
            string sLangId = (cConstants._selectedLangId.Equals("C") ? "Sc" : cConstants._selectedLangId);
            _updateDateTimeStart = DateTime.Now;
            using (_client = new HttpClient())
            {
                var _nvc = new List<KeyValuePair<string, string>>();
                _nvc.Add(new KeyValuePair<string, string>("usrnme", par.username));
                _nvc.Add(new KeyValuePair<string, string>("pass", par.password));
                _nvc.Add(new KeyValuePair<string, string>("ccn", par.ccn));
                _nvc.Add(new KeyValuePair<string, string>("wacc", par.wacc));
                _nvc.Add(new KeyValuePair<string, string>("lang", sLangId));
                _nvc.Add(new KeyValuePair<string, string>("case_id", par.case_id.ToString()));
                _nvc.Add(new KeyValuePair<string, string>("phase_id", par.phase_id.ToString()));
                _nvc.Add(new KeyValuePair<string, string>("prt_id", par.prt_id));
                _nvc.Add(new KeyValuePair<string, string>("p_client_info", cConstants._version));
                var req = new FormUrlEncodedContent(_nvc);
                req.Headers.Add("Application", "json");
                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsAllEventsSec);
                    HttpResponseMessage response = await _client.PostAsync(BaseUri, req, new CancellationTokenSource().Token);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // The span font size is read once per response and reused for every row.
                        double fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        // The body wraps the JSON payload in json tags, and only the text between
                        // them is parsed.
                        string sEventsJson = _mUtils.ExtractStringBetweenTags(await response.Content.ReadAsStringAsync(), "json");
                        // The raw JSON is stored only for cases that already have a row in the
                        // push table, that is, when the returned count is above zero.
                        if (await _mUtils.pushIsCaseInPushTable(par.case_id, par.phase_id) > 0)
                        {
                            _mUtils.pushUpdateAllEvents(par.case_id, par.phase_id, sEventsJson);
                        }
                        // Parsing happens before Clear, so a body that JObject.Parse rejects
                        // leaves the previous rows in place.
                        var jarrEvents = JObject.Parse(sEventsJson)["radnje"];
                        _lstDataRows.Clear();
                        foreach (var radnja in jarrEvents)
                        {
                            var jsons = JsonConvert.DeserializeObject<cConstants.jsonSection[]>(radnja.ToString());
                            // Each action is an array of sections. The date and text sections are
                            // matched by their p field, ignoring case.
                            cConstants.jsonSection j1 = Array.Find(jsons, obj => obj.p.Equals("DATUM", StringComparison.OrdinalIgnoreCase));
                            cConstants.jsonSection j2 = Array.Find(jsons, obj => obj.p.Equals("RADNJA", StringComparison.OrdinalIgnoreCase));
                            // An action with no date section or no text section is skipped, so it
                            // adds no row.
                            if (j1 != null && j2 != null)
                            {
                                cConstants.gridSimpleDataRow dr = new cConstants.gridSimpleDataRow();
                                // With a date section v of "A", Title becomes "A: " and the text
                                // follows in the second span.
                                dr.Title = string.Format("{0}: ", j1.v);
                                dr.Value = _mUtils.translate2Cyrillyc(_mUtils.translateString(j2.v));
                                FormattedString fs = new FormattedString();
                                fs.Spans.Add(new Span { Text = dr.Title, FontSize = fontSize, FontFamily = "Roboto-Black" });
                                fs.Spans.Add(new Span { Text = dr.Value, FontSize = fontSize, FontFamily = "Roboto-Regular" });
                                dr.formatedTxt = fs;
                                _lstDataRows.Add(dr);
                            }
                        }
                        // The statistic call is not awaited, so "0" is returned without waiting
                        // for the log post.
                        if (cConstants._bSendStat4ShowAll)
                        {
                            sendUpdateStatistic("show all events");
                        }
                        IsRefreshing = false;
                        return "0";
                    }
                    // The HTTP status is logged against the ccn before "-1" is returned.
                    await _mUtils.insert2MobiErr("httpAllEvents", par.ccn, response.StatusCode.ToString());
                    IsRefreshing = false;
                    return "-1";
                }
                catch (Exception ex)
                {
                    IsRefreshing = false;
                    // A client timeout surfaces as a cancellation whose message is matched here to
                    // return "-3".
                    if (ex.Message == "A task was canceled.")
                        return "-3";
                    return "-1";
                }
            }
        }

        /// <summary>
        /// Posts one log record of the elapsed time and row count. Failures are ignored, and it
        /// always returns 0.
        /// </summary>
        async Task<int> sendUpdateStatistic(string pAction)
        {
            // This is the time from the start of the latest httpAllEvents call to now, so it
            // includes parsing and building the rows.
            TimeSpan diffDateTime = DateTime.Now - _updateDateTimeStart;
            double result = diffDateTime.TotalSeconds;
            string sStatusPart = string.Format("[{0} = 1]", _sUpdateStatus);
            // Seconds use the current culture here. For example, 1.5 s formats as "1.50" or "1,50"
            // depending on the device.
            string sComments = string.Format("Sec: {0:#0.00} # Events: {1}, ccn = {2}", diffDateTime.TotalSeconds, _lstDataRows.Count, _ccn);
            string sUsername = _mUtils.getAccUsername();
            string sParams = string.Format("Username: {0}",sUsername);
            // An empty account username is logged as "wacc only" instead of "Username: ".
            if (sUsername.Length == 0)
                sParams = "wacc only";
            string apiURL = cConstants._sApiUrl;
            string sUrl = $"{apiURL}oInsertMobiLog";
            using (_client = new HttpClient())
            {
                // p_result uses the invariant culture with three decimals, so 1.5 s is always sent
                // as "1.500".
                var values = new Dictionary<string, string> {
                    { "p_client_info",cConstants._version},
                    { "p_action", pAction},
                    { "p_result", result.ToString("#0.000",CultureInfo.InvariantCulture)},
                    { "p_params", sParams},
                    { "p_comments", sComments}
                };
                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");
                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutSec);
                    CancellationToken cancellationToken = new CancellationTokenSource().Token;
                    var response = await _client.PostAsync(sUrl, content, cancellationToken);
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }
    }
}

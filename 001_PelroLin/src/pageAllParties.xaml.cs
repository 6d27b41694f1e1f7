using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PelroLin.Persistence;
using Plugin.DeviceInfo;
using Plugin.Connectivity;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;

namespace PelroLin
{
	public partial class pageAllParties : ContentPage
	{
		/// <summary>
		/// Case number for this page; it appears only in the statistic comment, while the request
		/// itself sends par.ccn.
		/// </summary>
		string _ccn;
        /// <summary>
        /// The list bound to the ListView; httpAllParties clears and refills this same instance, so
        /// the binding is reset afterwards to show the new rows.
        /// </summary>
        List<cConstants.gridSimpleDataRow> _lstDataRows = new List<cConstants.gridSimpleDataRow>();
        bool _isRefreshing;
        cUtils _mUtils = new cUtils();
        /// <summary>
        /// Start time for the statistic; httpAllParties resets it just before the request so the
        /// reported seconds cover the whole request and parsing.
        /// </summary>
        DateTime _updateDateTimeStart = DateTime.Now;
        string _sUpdateStatus = "?";
		cConstants.requestData _parAPI;
       /// <summary>
       /// Shared field that each using block replaces and disposes; after a call finishes it holds
       /// a disposed client.
       /// </summary>
       HttpClient _client;

        public pageAllParties (string ccn, cConstants.requestData par)
		{
			InitializeComponent ();
            _parAPI = par;
            _ccn = ccn;
            listView.ItemsSource = _lstDataRows;
		}
        /// <summary>
        /// Parameterless constructor leaves _parAPI null, so the page can't load parties when it is
        /// built this way.
        /// </summary>
        public pageAllParties()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<IOrientation>().setPortraitOrientation();
            App.nav.BarBackgroundColor = cConstants._colorAppBlue;
            App.nav.BarTextColor = Color.White;
            App.nav.CurrentPage.Title = _mUtils.translateString("Ažuriram stranke");
            // The flag is cleared on every path of httpAllParties (success, non-200 status,
            // exception), so the refresh animation always stops.
            IsRefreshing = true;
            await DoAllParties();
            // The title switches to the final text only after the load finishes, whether or not it
            // succeeded.
            App.nav.CurrentPage.Title = _mUtils.translateString("Stranke").ToUpper();
        }

        public bool IsRefreshing
        {        // This the ListView uses to know when to turn off the pull-to-refresh animation.
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        private async Task DoAllParties()
        {
            if (await httpAllParties(_parAPI) != "0")
                await DisplayAlert(_mUtils.translateString("Stranke"), _mUtils.translateString("Greška u internet komunikaciji"), "OK");
            // binding !!!
            listView.ItemsSource = null;
            listView.ItemsSource = _lstDataRows;
        }
        /// <summary>
        /// Service oGetAllParties_V2
        /// parameters:
        /// usrnme, pass, ccn, wacc, case_id, phase_id, prt_id, p_client_info
        /// lang = selected language id, "C" is sent as "Sc"
        /// response: json with "stranke" - an array of parties, each an array of {p, t, v} sections
        /// parameteres ok, HTTP-code 200 - status ok
        /// </summary>
        public async Task<string> httpAllParties(cConstants.requestData par)
        {
            string sUrl = cConstants._sApiUrl;
            string BaseUri = string.Format("{0}oGetAllParties_V2", sUrl);
		// The service expects "Sc" where the app stores "C"; every other language id is sent
		// unchanged.
		string sLangId = (cConstants._selectedLangId.Equals("C") ? "Sc" : cConstants._selectedLangId);
            _updateDateTimeStart = DateTime.Now;
            //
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
                // The form-encoded POST body carries the parameters in the order added;
                // p_client_info identifies the app version to the service.
                var req = new FormUrlEncodedContent(_nvc);
                req.Headers.Add("Application", "json");

                HttpResponseMessage response;
                try
                {
                    // The timeout must be set before the first request on this client; an expired
                    // timeout surfaces as a cancellation and maps to "-3".
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsAllPartiesSec);
                    CancellationTokenSource _cancTokenSource = new CancellationTokenSource();
                    CancellationToken _cancToken = _cancTokenSource.Token;
                    response = await _client.PostAsync(BaseUri, req, _cancToken);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // On iOS the font is smaller (Micro); Android and every other platform use
                        // Medium.
                        double fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                                 fontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                                break;
                            case Device.Android:
                                 fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                                break;
                        }
                        // Response service is OK   
                        string sHttpResp = "";
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new StreamReader(stream))
                        {
                            sHttpResp = reader.ReadToEnd();
                        }   // usging 
                        // The JSON payload is wrapped between "json" tags inside the response body
                        // and is taken out before parsing.
                        string sPartiesJson = _mUtils.ExtractStringBetweenTags(sHttpResp, "json");
                        // Only cases that already have a row in the push table get their cached
                        // parties JSON refreshed.
                        var nCount = await _mUtils.pushIsCaseInPushTable(par.case_id, par.phase_id);
                        if (nCount > 0)
                        { // update PUSH_TABLE
                            _mUtils.pushUpdateAllParties(par.case_id, par.phase_id, sPartiesJson);
                        }
                        // A missing "stranke" key gives a null and the foreach throws; the catch
                        // then turns that into "-1".
                        var parties = JObject.Parse(sPartiesJson);
                        var jarrParties = parties["stranke"];
                        _lstDataRows.Clear();
                        foreach (var party in jarrParties)
                        {
                            // Each party is an array of {p, t, v} sections. The role and the name
                            // are looked up by key without regard to case, so the order of
                            // sections doesn't matter.
                            var jsons = JsonConvert.DeserializeObject<cConstants.jsonSection[]>(party.ToString());
                            cConstants.jsonSection j1 = Array.Find(jsons, obj => obj.p.Equals("ULOGA_STRANKE", StringComparison.OrdinalIgnoreCase));
                            cConstants.jsonSection j2 = Array.Find(jsons, obj => obj.p.Equals("STRANKA", StringComparison.OrdinalIgnoreCase));
                            // A party without both a role and a name section is skipped, not shown
                            // half-filled.
                            if (j1 != null && j2 != null)
                            {
                                FormattedString fs = new FormattedString();
                                cConstants.gridSimpleDataRow dr = new cConstants.gridSimpleDataRow();
                                dr.Title = String.Format("{0}: ", _mUtils.translateString(j1.v));
                                dr.Title = String.Format("{0}", _mUtils.translate2Cyrillyc(dr.Title));
                                dr.Value = _mUtils.translateString(j2.v);
                                dr.Value = _mUtils.translate2Cyrillyc(dr.Value);
                                // The role is drawn in the bold face and the name in the regular
                                // face, both in one formatted line, e.g. "Role: " followed by the
                                // name.
                                fs.Spans.Add(new Span { Text = dr.Title, FontSize=fontSize, FontFamily="Roboto-Black" });
                                fs.Spans.Add(new Span { Text = dr.Value, FontSize = fontSize, FontFamily = "Roboto-Regular" });
                                dr.formatedTxt = fs;
                                _lstDataRows.Add(dr);
                            }
                        }   // foreach (var party in jarrParties)
                        // statistic
                        if (cConstants._bSendStat4ShowAll)
                        {
                            // Not awaited, so the page finishes without waiting for the statistic
                            // call.
                            sendUpdateStatistic("show all parties");
                        }
                        // binding !!!
                        listView.ItemsSource = null;
                        listView.ItemsSource = _lstDataRows;
                        // refreshing completed
                        IsRefreshing = false;

                        return "0";
                    }   // if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    else
                    {
                        // A non-200 status is logged with the case number before returning "-1";
                        // the list keeps its previous rows.
                        await _mUtils.insert2MobiErr("httpAllParties", par.ccn, response.StatusCode.ToString());
                        // refreshing completed
                        IsRefreshing = false;
                        return "-1";
                    }
                }   // try
                catch(Exception ex)
                {
                    // refreshing completed
                    IsRefreshing = false;
                    // Return codes: "0" ok, "-1" error, "-3" timeout or cancel. The timeout is
                    // recognised by its message text, so a differently worded message falls
                    // through to "-1".
                    if (ex.Message == "A task was canceled.")
                        return "-3";
                    else
                        return "-1";
                }
            }       // using (_client = new HttpClient())
        }   // public async Task<string> httpAllParties(cConstants.requestData par)

        /// <summary>
        /// Reports the elapsed seconds and the party count to the service. Any failure is swallowed
        /// and the result is always 0.
        /// </summary>
        private async Task<int> sendUpdateStatistic(string pAction)
        {
            DateTime dtNow = DateTime.Now;
            TimeSpan tsDiff = dtNow - _updateDateTimeStart;
            double nSecDiff = tsDiff.TotalSeconds;
            string sStatusPart = String.Format("[{0} = 1]", _sUpdateStatus);
            string comments = String.Format("Sec: {0:#0.00} # Parties: {1}, ccn = {2}", tsDiff.TotalSeconds, _lstDataRows.Count, _ccn);

            //
            string sUname = _mUtils.getAccUsername();
            string sParams = string.Format("Username: {0}", sUname);
            // With no account username, only "wacc only" is reported.
            if (sUname.Length == 0)
                sParams = "wacc only";
            string sUrl = cConstants._sApiUrl;
            string BaseUri = string.Format("{0}oInsertMobiLog", sUrl);
            //
            using (_client = new HttpClient())
            {
                var _nvc = new List<KeyValuePair<string, string>>();
                _nvc.Add(new KeyValuePair<string, string>("p_client_info", cConstants._version));
                _nvc.Add(new KeyValuePair<string, string>("p_action", pAction));
                // Invariant culture keeps the decimal point a dot on any device locale, e.g.
                // 1.234.
                _nvc.Add(new KeyValuePair<string, string>("p_result", nSecDiff.ToString("#0.000",CultureInfo.InvariantCulture)));
                _nvc.Add(new KeyValuePair<string, string>("p_params", sParams));
                _nvc.Add(new KeyValuePair<string, string>("p_comments", comments));
                //
                var req = new FormUrlEncodedContent(_nvc);

                req.Headers.Add("Application", "json");
                HttpResponseMessage response;
                try
                {
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsSendStatSec);
                    CancellationTokenSource _cancTokenSource = new CancellationTokenSource();
                    CancellationToken _cancToken = _cancTokenSource.Token;
                    response = await _client.PostAsync(BaseUri, req, _cancToken);
                    // we do not process anything in any case;
                }
                catch (Exception)
                {
                    // do nothing
                }
            }       // using (_client = new HttpClient())
            return 0;
        }   // private async Task<int> sendUpdateStatistic(string pAction)
    }
}

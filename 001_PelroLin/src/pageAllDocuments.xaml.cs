using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using PelroLin.Persistence;
using System.IO;
using System.Globalization;

namespace PelroLin
{
    public partial class pageAllDocuments : ContentPage
    {
        string _ccn;
        List<classCase> _lstAllDoc = new List<classCase>();
        /// <summary>
        /// Every document row shares these colours.
        /// </summary>
        Color colBack = cConstants._caseCellBackColor;      // Color.Linen;
        Color txtColor = cConstants._caseCellTxtColor;      // Color.Navy;
        bool _isRefreshing;
        cUtils _mUtils = new cUtils();
        cConstants.requestData _parAPI;
        DateTime _updateDateTimeStart = DateTime.Now;
        string _sUpdateStatus = "?";
        HttpClient _client;
        /// <summary>
        /// Holds the real page content while the loading overlay is shown, so it can be put back
        /// afterwards.
        /// </summary>
        View _mainOverlay;

        /// <summary>
        /// Parameterless constructor leaves _parAPI null, so the page can't load documents when it
        /// is built this way.
        /// </summary>
        public pageAllDocuments()
        {
            InitializeComponent();
        }

        public pageAllDocuments(string ccn, cConstants.requestData par)
        {
            InitializeComponent();
            _parAPI = par;
            _ccn = ccn;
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

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<IOrientation>().setPortraitOrientation();
            App.nav.BarBackgroundColor = cConstants._colorAppBlue;
            App.nav.BarTextColor = Color.White;
            App.nav.CurrentPage.Title = _mUtils.translateString("Ažuriram dokumente");
            // The flag is cleared on every path of httpAllDocs, so the refresh animation always
            // stops.
            IsRefreshing = true;
            await DoAllDocs();
            App.nav.CurrentPage.Title = _mUtils.translateString("Dokumenti").ToUpper();
        }

        async void Handle_Tapped(object sender, EventArgs e)
        {
            classCase objSelectedItem;
            // get the selected rowIndex in listview
			objSelectedItem = (classCase)listView.SelectedItem;   //  
            listView.SelectedItem = null;
            // Check if not available
            if (string.IsNullOrEmpty(objSelectedItem.ImageRight))
            {
                await DisplayAlert(_mUtils.translateString("Pregled dokumenta"), _mUtils.translateString("Dokument nije raspoloživ za pregled."), "OK");
                return;
            }
            // activity indicator over the page while the document is fetched
            AbsoluteLayout overlay = new AbsoluteLayout();
            ActivityIndicator indicator = new ActivityIndicator
            {
                IsEnabled = true,
                IsVisible = true,
                IsRunning = true,
                Scale = 2.5
            };
            AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(indicator, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            overlay.Children.Add(indicator);
            // The real content is swapped out for the spinner and restored at the end on every
            // path; an exception thrown in between would leave the spinner showing.
            _mainOverlay = Content;
            Content = overlay;
            string sRet;
            // Any non-zero result from the case lookup means the document is not fetched.
            int ndx = await _mUtils.getCaseParams(_ccn);
            if (ndx != 0)
            {
                await DisplayAlert(_mUtils.translateString("Pregled dokumenta"), _mUtils.translateString("Greška u pristupu dokumentu"), "OK");
            }
            else
            {
                // An empty or null result means success; any other text is an error message that
                // is shown to the user.
                sRet = await _mUtils.downloadDocLen(objSelectedItem.doc_link);
                if (!string.IsNullOrEmpty(sRet))
                {
                    // A storage-write failure is replaced by a fixed, translated message instead
                    // of the raw text.
                    if (sRet.Contains(cConstants._sErrorNoSDCard))
                    {
                        string sMsg = _mUtils.translate2Cyrillyc("Problem prilikom pisanja dokumenta u memoriju.");
                        await DisplayAlert(_mUtils.translateString("Pregled dokumenta"), sMsg, "OK");
                    }
                    else
                    {
                        await DisplayAlert(_mUtils.translateString("Pregled dokumenta"), sRet, "OK");
                    }
                }
            }
            overlay.Children.Remove(indicator);
            Content = _mainOverlay;
        }   // async void Handle_Tapped(object sender, EventArgs e)

        /// <summary>
        /// Loads the documents and then re-binds the list. httpAllDocs already re-binds on success,
        /// and this second binding covers the failure paths.
        /// </summary>
        private async Task DoAllDocs()
        {
            if (await httpAllDocs(_parAPI) != "0")
                await DisplayAlert(_mUtils.translateString("Dokumenti"), _mUtils.translateString("Greška u internet komunikaciji"), "OK");
            //
            // binding !!!
            listView.ItemsSource = null;
            listView.ItemsSource = _lstAllDoc;
        }   // private async Task DoAllDocs()

        /// <summary>
        /// Fire-and-forget usage log. Any failure is swallowed and the result is always 0.
        /// </summary>
        private async Task<int> sendUpdateStatistic(string pAction)
        {
            DateTime dtNow = DateTime.Now;
            TimeSpan tsDiff = dtNow - _updateDateTimeStart;
            double nSecDiff = tsDiff.TotalSeconds;
            string sStatusPart = String.Format("[{0} = 1]", _sUpdateStatus);
            // The placeholders are numbered out of order: {3} is the document count and {1} is the
            // status part.
            string comments = String.Format("Sec: {0:#0.00} # Documents: {3} # Status: {1}, ccn = {2}", tsDiff.TotalSeconds, sStatusPart, _ccn, _lstAllDoc.Count);
            //
            string sUname = _mUtils.getAccUsername();
            string sParams = string.Format("Username: {0}", sUname);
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
                // Invariant culture keeps the decimal point a dot on any device locale.
                _nvc.Add(new KeyValuePair<string, string>("p_result", nSecDiff.ToString("#0.000", CultureInfo.InvariantCulture)));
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

        /// <summary>
        /// Service oGetAllDocuments_V2
        /// </summary>
        /// <param name="par"></param>
        /// <returns></returns>
        public async Task<string> httpAllDocs(cConstants.requestData par)
        {
            string sUrl = cConstants._sApiUrl;
            string BaseUri = string.Format("{0}oGetAllDocuments_V2", sUrl);
            // The service expects "Sc" where the app stores "C"; every other language id is sent
            // unchanged.
            string sLangId = (cConstants._selectedLangId.Equals("C") ? "Sc" : cConstants._selectedLangId); 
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
                var req = new FormUrlEncodedContent(_nvc);
                req.Headers.Add("Application", "json");
                HttpResponseMessage response;
                try
                {
                    // This uses its own timeout constant, separate from the parties page; a
                    // timeout maps to "-3".
                    _client.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpGetAllDocsSec);
                    CancellationTokenSource _cancTokenSource = new CancellationTokenSource();
                    CancellationToken _cancToken = _cancTokenSource.Token;
                    response = await _client.PostAsync(BaseUri, req, _cancToken);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // Response service is OK   
                        string sHttpResp = "";
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new StreamReader(stream))
                        {
                            sHttpResp = reader.ReadToEnd();
                        }   // usging // usging (var reader = new System.IO.StreamReader(stream))
                        // The JSON payload is wrapped between "json" tags inside the response
                        // body.
                        string sDocsJson = _mUtils.ExtractStringBetweenTags(sHttpResp, "json");
                        // update PUSH_TABLE
                        var nCount = await _mUtils.pushIsCaseInPushTable(par.case_id, par.phase_id);
                        if (nCount > 0)
                        {
                            _mUtils.pushUpdateAllDocs(par.case_id, par.phase_id, sDocsJson);
                        }
                        var _docs = JObject.Parse(sDocsJson);
                        var jarrDocs = _docs["dokumenti"];
                        _lstAllDoc.Clear();
                        foreach (var doc in jarrDocs)
                        {
                            var jsons = JsonConvert.DeserializeObject<List<cConstants.jsonSection>>(doc.ToString());
                            // Unlike the parties page, these keys are matched case-sensitively. A
                            // missing section gives null and throws, which aborts the whole list
                            // with "-1".
                            cConstants.jsonSection j = jsons.Find(obj => obj.p.Equals("VAZI"));
                            cConstants.jsonSection j7 = jsons.Find(obj => obj.p.Equals("OPIS_DOC"));
                            string sCaseDocDescr = j7.t.Trim();
                            string sMyDoc = j7.v.Trim();
                            string docViewLink = "";
                            j7 = jsons.Find(obj => obj.p.Equals("ID_DOC"));
                            // A link is kept only when VAZI is "D"; otherwise the row shows
                            // without the view icon.
                            if (j7.v != null)
                            {
                                if (j.v.Equals("D"))
                                    docViewLink = j7.v.Trim();
                            }
                            // Rows without a description value or title are skipped.
                            if (sMyDoc.Length > 0 && sCaseDocDescr.Length > 0)
                            {
                                classCase objClm = new classCase();
                                string sImage = "";
                                // "DS" shows the delivery icon and "D" the document icon; any
                                // other type shows no left icon.
                                j = jsons.Find(obj => obj.p.Equals("TIP"));
                                if (j.v.Equals("DS"))
                                {
                                    sImage = "iconDelivery.png";
                                }
                                if (j.v.Equals("D"))
                                {
                                    sImage = "iconDocument.png";
                                }
                                objClm.Title = _mUtils.translate2Cyrillyc(_mUtils.translateString(sMyDoc));
                                objClm.bckColor = colBack;
                                objClm.txtColor = txtColor;
                                // The view icon appears only when there is a link; Handle_Tapped
                                // relies on this empty/non-empty rule.
                                objClm.ImageRight = string.IsNullOrEmpty(docViewLink) ? "" : "iconPrikazi.png";
                                objClm.ImageLeft = sImage;
                                // The row index equals the position in the list, since it is set
                                // before the row is added.
                                objClm.nRowIdx = _lstAllDoc.Count;
                                objClm.doc_link = docViewLink;
                                _lstAllDoc.Add(objClm);
                            }
                        }         // foreach (var doc in jarrDocs)
                                  // statistic
                        if (cConstants._bSendStat4ShowAll)
                        {
                            // Not awaited, so the page doesn't wait for the statistic call.
                            sendUpdateStatistic("show all documents");
                        }
                        // binding !!!
                        listView.ItemsSource = null;
                        listView.ItemsSource = _lstAllDoc;
                        // refreshing completed
                        IsRefreshing = false;
                        return "0";
                    }   // if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    else
                    {
                        // A non-200 status is logged with the case number before returning "-1".
                        await _mUtils.insert2MobiErr("httpAllDocuments", par.ccn, response.StatusCode.ToString());
                        // refreshing completed
                        IsRefreshing = false;
                        return "-1";
                    }
                }   // try
                catch (Exception ex)
                {
                    // refreshing completed
                    IsRefreshing = false;
                    // The timeout is recognised by its message text; any other exception returns
                    // "-1".
                    if (ex.Message == "A task was canceled.")
                        return "-3";
                    else
                        return "-1";
                }
            }       // using (_client = new HttpClient())
        }   // public async Task<string> httpAllDocs(cConstants.requestData par)
    }   // public partial class pageAllDocuments : ContentPage
}   // namespace PelroLin

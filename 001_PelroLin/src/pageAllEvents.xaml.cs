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

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PelroLin
{
    public partial class pageAllEvents : ContentPage
    {
        List<cConstants.gridSimpleDataRow> _lstDataRows = new List<cConstants.gridSimpleDataRow>();
        cUtils _mUtils = new cUtils();
        string _ccn;
        bool _isRefreshing;
        /// <summary>
        /// Taken when the page is built and used as the start time for the duration that
        /// sendUpdateStatistic reports.
        /// </summary>
        DateTime _updateDateTimeStart = DateTime.Now;
        string _sUpdateStatus = "?";
        cConstants.requestData _parAPI;
        HttpClient _client;

        public pageAllEvents()
        {
            InitializeComponent();
        }
        public pageAllEvents(string ccn,cConstants.requestData par)
        {
            InitializeComponent();
            _parAPI = par;
            _ccn = ccn;
            // Binding to the same list object lets later fills show up once the source is
            // reassigned.
            listView.ItemsSource = _lstDataRows;
        }
		protected override async void OnAppearing()
		{
			base.OnAppearing();
            DependencyService.Get<IOrientation>().setPortraitOrientation();

			App.nav.BarBackgroundColor = cConstants._colorAppBlue;
			App.nav.BarTextColor = Color.White;
            App.nav.CurrentPage.Title = _mUtils.translateString("Ažuriram radnje");
            // The setter raises a change notification, so pull-to-refresh bindings on IsRefreshing
            // update.
            IsRefreshing = true;
            await DoAllEvenrs();
            // The final title is set only after loading finishes, so "Ažuriram radnje" shows while
            // the request is in progress.
            App.nav.CurrentPage.Title = _mUtils.translateString("Radnje").ToUpper();
       }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }
        async Task DoAllEvenrs()
        {
            await httpAllEvents(_parAPI);
            // Clearing the source before assigning the same list again makes the list view
            // rebuild, because assigning the same instance alone may not refresh it.
            listView.ItemsSource = null;
            listView.ItemsSource = _lstDataRows;
        }
        /// <summary>
        /// Sends a usage record with the elapsed seconds and event count, and always returns 0.
        /// </summary>
        async Task<int> sendUpdateStatistic(string pAction)
        {
            TimeSpan diffDateTime = DateTime.Now - _updateDateTimeStart;
            double result = 0;
            result = diffDateTime.TotalSeconds;
            string rowsCount = string.Format("[{0} = 1]", _sUpdateStatus);
            // For example, after 2.5 seconds with 12 events this gives "Sec: 2.50 # Events: 12,
            // ccn = …".
            string sComments = string.Format("Sec: {0:#0.00} # Events: {1}, ccn = {2}", diffDateTime.TotalSeconds, _lstDataRows.Count, _ccn);
            string sUsername = _mUtils.getAccUsername();
            string sParams = string.Format("Username: {0}",sUsername);
            if (sUsername.Length == 0)
                sParams = "wacc only";
            string apiOpinion = "https://api.courtcases.example/services/api/";
            string fleURLvalidate = $"{apiOpinion}oInsertMobiLog";
            using (_client = new HttpClient())
            {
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
                    // The response is ignored and every exception is swallowed, so logging never
                    // interrupts the page.
                    var response = await _client.PostAsync(fleURLvalidate, content, cancellationToken);
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }
    }
}

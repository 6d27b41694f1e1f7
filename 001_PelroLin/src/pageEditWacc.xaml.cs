/*
 * Runs one of two modes, chosen by the constructor. The first adds a court case from a case
 * number, an access code and a description. The second shows a stored case read-only so it can be
 * removed from the device. Adding checks the input, then runs a chain of service calls:
 * waccValidation_V3 calls waccDecode, which calls httpCasePhase2Ccn, which stores the case through
 * wacc2DB. Each step returns a string code, and the first code other than success travels back
 * unchanged to Clicked_Add. "0" means success. Positive codes mean the step has already shown its
 * own alert. Negative codes mean communication or conversion errors. waccDecode saves the party,
 * case and phase ids into the _case fields, and httpCasePhase2Ccn reads them. IsBusy guards
 * against starting the chain twice.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using PCLStorage;
using PelroLin.Persistence;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PelroLin
{
    public partial class pageEditWacc : ContentPage
    {
        cUtils _mUtils = new cUtils();
        /// <summary>
        /// The _case fields are written by waccDecode and httpCasePhase2Ccn and read back when the
        /// case is stored. They only hold valid data while one add chain is running.
        /// </summary>
        string _casePrtId;
        string _caseCaseId;
        string _casePhaseId;
        string _caseCcn;
        string _caseWacc;
        /// <summary>
        /// Each of the three request methods replaces this client with a new instance inside its
        /// own using block.
        /// </summary>
        HttpClient clientValidate = new HttpClient();

        /// <summary>
        /// Add mode: there is no stored case to remove, so the remove button and its separator line
        /// are hidden.
        /// </summary>
        public pageEditWacc()
        {
            InitializeComponent();
            bttnDeactivate.IsVisible = false;
            lineDeactivate.IsVisible = false;
        }
        /// <summary>
        /// Remove mode: the add controls are hidden and every entry is disabled, so the stored case
        /// can only be viewed.
        /// </summary>
        public pageEditWacc(string sCcn)
        {
            InitializeComponent();
            bttnAdd.IsVisible = false;
            lineAdd.IsVisible = false;
            entryCcn.Text = sCcn; entryCcn.IsEnabled = false;
            entryDesc.IsEnabled = false;
            entryWacc.IsEnabled = false;
        }
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<IOrientation>().setPortraitOrientation();

            // In add mode the bar shows the new-case heading, converted to Cyrillic by
            // translate2Cyrillyc. In remove mode it shows the case number.
            App.nav.CurrentPage.Title = (bttnAdd.IsVisible) ? _mUtils.translate2Cyrillyc("NOVI SUDSKI PREDMET") : entryCcn.Text;
            App.nav.BarBackgroundColor = cConstants._colorAppBlue;
            App.nav.BarTextColor = Color.White;

            // The remove button is visible only in remove mode, so stored data is loaded only for
            // an existing case.
            if (bttnDeactivate.IsVisible)
            {
                var ccnData = await _mUtils.getWaccDataFromDB(entryCcn.Text);
                // The stored value has the form code#description and is split at the first '#'.
                // For example, "X#note" gives code "X" and description "note".
                int ind = ccnData.IndexOf('#');
                if (ind != -1)
                {
                    entryWacc.Text = ccnData.Substring(0, ind);
                    ind++;
                    // For "X#", ind becomes 2, which equals the length, so the description entry
                    // keeps its current text.
                    if (ind < ccnData.Length)
                    {
                        entryDesc.Text = ccnData.Substring(ind);
                    }
                }
                else
                    await Navigation.PopAsync(false);
            }
        }
        async void Clicked_Delete(object sender, EventArgs e)
        {
            string sMesg = _mUtils.translateString("Jeste li sigurni da želite isključiti sudski predmet iz pregleda na ovom uređaju?");
            var answer = await DisplayActionSheet(sMesg,_mUtils.translateString("Odustani"),_mUtils.translateString("Isključi"));
            // Only an explicit "Isključi" removes the case; cancel or a dismissed sheet keeps it.
            if (answer != _mUtils.translateString("Isključi"))
                return;
            // The case is deleted by its case number, and the page closes only after the delete
            // has finished.
            await _mUtils.deleteWacFromDB(entryCcn.Text);
            await Navigation.PopAsync(false);
        }
        async void Clicked_Cancel(object sender, EventArgs e)
        {
            await Navigation.PopAsync(false);
        }
        async void Clicked_Add(object sender, EventArgs e)
        {
            // While a validation chain is running, more taps on the add button are ignored.
            if (IsBusy == true)
            {
                return;
            }
            // Only the ends of the case number are trimmed. An empty or whitespace-only entry is
            // rejected and the field is cleared.
            string sCcn = entryCcn.Text; if (!string.IsNullOrEmpty(sCcn)) sCcn = sCcn.Trim();
            if (string.IsNullOrEmpty(sCcn)) {
                await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Unesite broj predmeta."), "OK");
                entryCcn.Text = "";
                entryCcn.Focus();
                return;
            }
            // All whitespace is removed from the access code, so a code typed in groups such as
            // "ABCD EFGH IJKL MNOP QRST" becomes 20 characters.
            string sWacc = entryWacc.Text; if (!string.IsNullOrEmpty(sWacc)) sWacc = sWacc.RemoveWhitespace();
            if (string.IsNullOrEmpty(sWacc))
            {
                await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Unesite pristupni kod."), "OK");
                entryWacc.Text = "";
                entryWacc.Focus();
                return;
            }
            // The length check runs after whitespace is removed. Anything other than exactly 20
            // characters is rejected before any request is sent.
            if (sWacc.Length != 20)
            {
                await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Neispravan pristupni kod (JPK)!"), "OK");
                entryWacc.Text = "";
                entryWacc.Focus();
                return;
            }
            IsBusy = true;
            string result = await waccValidation_V3(sCcn, sWacc);
            // Reset here as well, because some failure paths in the chain, such as "-4", return
            // without clearing IsBusy.
            IsBusy = false;
            if (result == "0")
            {
                await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Predmet je uspješno dodan u listu!"), "OK");
                await Navigation.PopAsync(false);
            }
            else
            {
                // Positive codes already showed their own alert, and text that does not parse
                // leaves nErrNo at 0. So only negative codes get the generic add-error alert.
                int nErrNo = 0;
                Int32.TryParse(result, out nErrNo);
                if (nErrNo < 0) {
                    await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Greška u dodavanju predmeta!"), "OK");
                }
            }
        }
        /// <summary>
        /// First step of the chain. It checks the code together with the case number against the
        /// service and reads the &lt;valid&gt; tag from the reply.
        /// </summary>
        public async Task<string> waccValidation_V3(string sCcn, string sWacc)
        {
            string apiURL = cConstants._sApiUrl;
            string sUrl = $"{apiURL}oValidateWacc_V3";

            using (clientValidate = new HttpClient())
            {
                var values = new Dictionary<string, string> {
                    { "p_wacc", sWacc},
                    { "p_ccn", sCcn},
                    { "p_client", cConstants._version }
                };
                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");
                try
                {
                    clientValidate.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsVerifyWacc);
                    CancellationToken cancellationToken = new CancellationTokenSource().Token;
                    var response = await clientValidate.PostAsync(sUrl, content, cancellationToken);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string dt = "";
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            dt = reader.ReadToEnd();
                        }
                        string valid = _mUtils.ExtractStringBetweenTags(dt, "valid");
                        // A reply with no <valid> value counts as a failed add and returns "1".
                        if (string.IsNullOrEmpty(valid))
                        {
                            IsBusy = false;
                            await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Greška u dodavanju predmeta!"), "OK");
                            entryWacc.Focus();
                            return "1";
                        }
                        // Any value other than "D", ignoring case, means the code and case number
                        // did not match. This also returns "1".
                        if (!string.Equals(valid, "D", StringComparison.OrdinalIgnoreCase))
                        {
                            IsBusy = false;
                            await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Neispravan pristupni kod (JPK) ili broj predmeta!"), "OK");
                            entryWacc.Focus();
                            return "1";
                        }
                        // On success, the code returned by the rest of the chain becomes this
                        // method's result.
                        return await waccDecode(sCcn, sWacc);
                    }
                    else
                    {
                        IsBusy = false;
                        // The access code is logged as "***", so only the case number and the HTTP
                        // status are recorded.
                        await _mUtils.insert2MobiErr(
                            "pageEditWacc.waccValidation", 
                            string.Format("params: ccn={0}, wacc={1}",sCcn,"***"),
                            string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
                        return "-1";
                    }
                }
                catch (Exception e)
                {
                    IsBusy = false;
                    // A timeout shows up as a cancellation with this message and maps to "-3".
                    // Every other exception maps to "-1" without logging.
                    if (String.Equals(e.Message, "A task was canceled."))
                    {
                        return "-3";
                    }
                    return "-1";
                }
            }
        }
        /// <summary>
        /// Second step. It sends only the access code and gets back the party, case and phase ids
        /// that the code belongs to.
        /// </summary>
        public async Task<string> waccDecode(string sCcn,string sWacc)
        {
            string apiURL = cConstants._sApiUrl;
            string sUrl = $"{apiURL}oWaccDecode";
            using (clientValidate = new HttpClient())
            {
                var values = new Dictionary<string, string> {
                    { "param0", sWacc},
                };
                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");
                try
                {
                    clientValidate.Timeout = TimeSpan.FromSeconds(cConstants._timeoutGetAccountCases);
                    CancellationToken cancellationToken = new CancellationTokenSource().Token;
                    var response = await clientValidate.PostAsync(sUrl, content, cancellationToken);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string dt = "";
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            dt = reader.ReadToEnd();
                        }
                        string valid = _mUtils.ExtractStringBetweenTags(dt, "valid");
                        // An empty or missing <valid> value fails this check as well and returns
                        // "2".
                        if (!string.Equals(valid, "D", StringComparison.OrdinalIgnoreCase))
                        {
                            IsBusy = false;
                            await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Pristupni kod nije važeći!"), "OK");
                            entryWacc.Focus();
                            return "2";
                        }
                        // The ids are kept as strings here and are only converted to integers in
                        // httpCasePhase2Ccn.
                        _casePrtId = _mUtils.ExtractStringBetweenTags(dt, "prt_id");
                        _caseCaseId = _mUtils.ExtractStringBetweenTags(dt, "case_id");
                        _casePhaseId = _mUtils.ExtractStringBetweenTags(dt, "phase_id");
                        _caseWacc = sWacc;
                        return await httpCasePhase2Ccn(_casePrtId, _caseCaseId, _casePhaseId, sCcn);
                    }
                    else
                    {
                        IsBusy = false;
                        await _mUtils.insert2MobiErr(
                            "pageEditWacc.waccDecode", 
                            string.Format("params: ccn={0}, wacc={1}",sCcn, "***"),
                            string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
                        return "-1";
                    }
                }
                catch (Exception e)
                {
                    IsBusy = false;
                    if (String.Equals(e.Message, "A task was canceled."))
                    {
                        return "-3";
                    }
                    return "-1";
                }
            }
        }
        /// <summary>
        /// Last step. It asks the service which case number matches the decoded ids and stores the
        /// case only if that number equals the one typed in.
        /// </summary>
        public async Task<string> httpCasePhase2Ccn(string pPrtId, string caseId, string casePhase, string sCcn)
        {
            string apiURL = cConstants._sApiUrl;
            string sUrl = $"{apiURL}oCaseToCcn";
            using (clientValidate = new HttpClient())
            {
                var values = new Dictionary<string, string> {
                    { "prt_id", pPrtId},
                    { "case_id", caseId},
                    { "phase_id", casePhase}
                };
                var content = new FormUrlEncodedContent(values);
                content.Headers.Add("Application", "json");
                try
                {
                    clientValidate.Timeout = TimeSpan.FromSeconds(cConstants._timeoutHttpsCasePhase2CCN);
                    CancellationToken cancellationToken = new CancellationTokenSource().Token;
                    var response = await clientValidate.PostAsync(sUrl, content, cancellationToken);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string dt = "";
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            dt = reader.ReadToEnd();
                        }
                        _caseCcn = _mUtils.ExtractStringBetweenTags(dt, "ccn");
                        // The comparison ignores case. A missing <ccn> tag gives a value that
                        // cannot match a non-empty entry, so it returns "3".
                        if (!string.Equals(_caseCcn, sCcn, StringComparison.OrdinalIgnoreCase))
                        {
                            IsBusy = false;
                            await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Neispravan broj predmeta!"), "OK");
                            entryCcn.Focus();
                            return "3";
                        }
                        Int32 nCaseId;
                        Int32 nPhaseId;
                        // The case and phase ids must be integers for wacc2DB. A non-numeric value
                        // is logged and returns "-4".
                        try
                        {
                            nCaseId = int.Parse(_caseCaseId);
                            nPhaseId = int.Parse(_casePhaseId);
                        }
                        catch(Exception e)
                        {
                            await _mUtils.insert2MobiErr(
                                "pageEditWacc.httpCasePhase2Ccn case phase convert", 
                                string.Format("{0}/{1}",caseId.ToString(),casePhase.ToString()),
                                e.Message);
                            return "-4";
                        }

                        // Stores the number returned by the service, not the typed one, together
                        // with the access code and the description text.
                        Int32 nErr = await _mUtils.wacc2DB(_caseCcn, nCaseId, nPhaseId, _casePrtId, _caseWacc, entryDesc.Text);
                        IsBusy = false;
                        // A non-zero result from wacc2DB is reported as the case already being in
                        // the list and returns "5".
                        if(nErr!=0)
                        {
                            await DisplayAlert(_mUtils.translateString("Novi sudski predmet"), _mUtils.translateString("Sudski predmet s tim brojem se već nalazi u vašem popisu."), "OK");
                            return "5";
                        }
                        return "0";
                    }
                    else
                    {
                        IsBusy = false;
                        await _mUtils.insert2MobiErr(
                            "pageEditWacc.httpCasePhase2Ccn",
                            string.Format("params: caseID={0}, phase={1}", caseId, casePhase),
                            string.Format("response.StatusCode = {0}", response.StatusCode.ToString()));
                        return "-1";
                    }
                }
                catch (Exception e)
                {
                    IsBusy = false;
                    if (String.Equals(e.Message, "A task was canceled."))
                        return "-3";
                    // Unlike the two earlier steps, this one logs exceptions other than timeouts
                    // before it returns "-1".
                    await _mUtils.insert2MobiErr(
                        "pageEditWacc.httpCasePhase2Ccn", 
                        string.Format("params: caseID={0}, phase={1}",caseId,casePhase),
                        e.Message);
                    return "-1";
                }
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Drops every character that Char.IsWhiteSpace accepts, including tabs and line breaks.
        /// Clicked_Add calls it only after checking that the text is not null or empty.
        /// </summary>
        public static string RemoveWhitespace(this string input)
        {
            return new string(input.ToCharArray()
                .Where(c => !Char.IsWhiteSpace(c))
                .ToArray());
        }
    }
}

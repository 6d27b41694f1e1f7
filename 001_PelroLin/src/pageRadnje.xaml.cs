/*
 * Shows upcoming actions (radnje) from the local SQLite database, each tied to a case by its ccn,
 * and opens that case's page when a row is tapped. Each time the page appears, GetData fills the
 * last-update banner from the date string given by getCaseMinimalLastLocalUpdateDate. It then
 * queries Radnje left-joined with SecLine, drops rows dated before today and formats the rest with
 * a relative-day label, and OnAppearing binds the result to listView. Errors in either stage are
 * logged through insert2MobiErr rather than thrown. The file also holds an empty Entry subclass
 * and two value converters.
 */
using Xamarin.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using PelroLin.Persistence;
using SQLite;
using Newtonsoft.Json;

namespace PelroLin
{
    public partial class pageRadnje : ContentPage
    {
        private cUtils _mUtils = new cUtils();
        /// <summary>
        /// Replaced wholesale by each GetData call with the query result, then trimmed to today and
        /// later; it is the list bound to listView.
        /// </summary>
        private List<cConstants.strucRadnjeOverwiev> _lAllRadnjeToShow = new List<cConstants.strucRadnjeOverwiev>();

        public pageRadnje ()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Runs on every appearance, so returning from a case page reloads the data and banner.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            DependencyService.Get<IOrientation>().setPortraitOrientation();

            App.nav.CurrentPage.Title = _mUtils.translateString("Prikaži radnje").ToUpper();

            App.nav.BarBackgroundColor = cConstants._colorAppBlue;
            App.nav.BarTextColor = Color.White;

            await GetData();

            // Resetting to null first makes the ListView rebind even when it already holds a list,
            // so the fresh rows are shown.
            listView.ItemsSource = null;
            listView.ItemsSource = _lAllRadnjeToShow;
        }

        private string GetDanaString(int nDana)
        {
            // Odredi ispravan oblik za riječ "dana" prema konvenciji: 1,21,31 = "dan", ostalo = "dana"
            int mod100 = nDana % 100;

            // Provjera da li je broj 11 (specijalni slučaj)
            if (mod100 == 11)
            {
                return "dana";
            }

            // Provjera zadnje cifre za ostale slučajeve
            int mod10 = nDana % 10;
            // After the 11 check, any number ending in 1 takes "dan": 1, 21 and 101 give "dan",
            // while 11, 111 and 25 give "dana".
            if (mod10 == 1)
            {
                return "dan";
            }
            else
            {
                return "dana";
            }
        }

        private async Task<int> GetData()
        {
            string sSQL = "";

            DateTime dtToday = DateTime.Now.Date;

            // Marks the page busy for the whole load; it is cleared at the end even when a stage
            // fails, since both stages catch their own errors.
            IsBusy = true;

            //--zadnje azuriranje
            string sMinUpdateDate = await _mUtils.getCaseMinimalLastLocalUpdateDate();
            // The blank-date constant means no local update is recorded, so the banner is shown in
            // red with "never".
            if (sMinUpdateDate == cConstants._blankDate)
            {
                lblLastUpdate.Text = _mUtils.translate2Cyrillyc("Ažurirano: nikada");
                lblLastUpdate.TextColor = Color.White;
                lblLastUpdate.BackgroundColor = cConstants._colorAppRed;
                stackLastUpdate.BackgroundColor = cConstants._colorAppRed;
            }
            else
            {
                // A fresh date shows in the label's own colours; only a stale one is painted red below.
                lblLastUpdate.TextColor = Color.Default;
                lblLastUpdate.BackgroundColor = Color.Default;
                stackLastUpdate.BackgroundColor = Color.Default;
                try
                {
                    // The first six characters are read as two-digit year, month and day, with
                    // 2000 added to the year; a short or non-numeric string throws and lands in
                    // the catch, which blanks the label.
                    sSQL = sMinUpdateDate.Substring(0, 2);
                    int nYear = int.Parse(sSQL) + 2000;
                    sSQL = sMinUpdateDate.Substring(2, 2);
                    int nMonth = int.Parse(sSQL);
                    sSQL = sMinUpdateDate.Substring(4, 2);
                    int nDay = int.Parse(sSQL);

                    DateTime minDate = new DateTime(nYear, nMonth, nDay);
                    // Both sides are midnight dates, so the difference is a whole number of days
                    // since the update.
                    int nDif = (int)(dtToday.Date - minDate.Date).TotalDays;

                    String sWhen = "";

                    switch (nDif)
                    {
                        case 0:
                            sWhen = _mUtils.translateString("DANAS");
                            break;
                        case 1:
                            sWhen = _mUtils.translateString("JUČE");
                            break;
                        case 2:
                            sWhen = _mUtils.translateString("PREKJUČE");
                            break;
                        // Three days or more, or any negative difference, falls here and also
                        // paints the banner red.
                        default:
                            {
                                // Pravilno skloni riječ "dan" prema konvenciji
                                string danaString = GetDanaString(nDif);
                                sWhen = string.Format("prije {0} {1}", nDif, danaString);
                                lblLastUpdate.TextColor = Color.White;
                                lblLastUpdate.BackgroundColor = cConstants._colorAppRed;
                                stackLastUpdate.BackgroundColor = cConstants._colorAppRed;
                            }
                            break;
                    }

                    lblLastUpdate.Text = _mUtils.translate2Cyrillyc(String.Format("Ažurirano: {0}", sWhen));
                }
                catch (Exception err)
                {
                    await _mUtils.insert2MobiErr("pageRadnje.GetData - zadnje azuriranje", String.Format("sMinDate User={0}", sMinUpdateDate), err.Message);
                    lblLastUpdate.Text = "";
                }
            }

            lblLastUpdate.IsVisible = true;
            //--end of zadnje azuriranje

            String[] dbColumns = new string[]
                {
                    "",
                    "CTP_NAME",
                    "BEGIN_DATE",
                    "SUD",
                    "SUDIJA",
                    "TUŽITELJ",
                    "TUŽENI"
                };

            String[] sTxt = new string[]
                {
                    "",
                    "Vrsta predmeta",
                    "Datum početka",
                    "Sud",
                    "Sudija",
                    "Tužioc",
                    "Tuženi"
                };

            // These three arrays are parallel: the index of the matching dbColumns entry picks the
            // label from sTxt and the SecLine column from sSLField.
            String[] sSLField = new string[]
                {
                    "ccn",
                    "vrsta",
                    "datum_pocetka",
                    "sud",
                    "sudija",
                    "tuzilac",
                    "tuzeni"
                };

            // nIdx and sErrData are kept outside the try so the catch can log which row was being
            // processed.
            int nIdx = -1;
            string sErrData = "";

            SQLiteAsyncConnection conn = DependencyService.Get<ISQLiteDb>().GetConnection();
            try
            {
                // If the setting matches no entry, the index is -1 and the next line throws, which
                // is caught below and leaves the list as it was before the query.
                int nSelectedIdx = Array.FindIndex(dbColumns, obj => obj.Equals(cConstants._alternativeTxtInCasesList));

                string sFirstRow = _mUtils.translate2Cyrillyc(_mUtils.translateString(sTxt[nSelectedIdx]));
                string sSLfield = String.Format("SecLine.{0}", sSLField[nSelectedIdx]);

                // The case type, start date, court and judge (indexes 1 to 4) get a "Label: "
                // prefix, as in the case list; index 0 and the party columns (5 and up) show the bare value.
                if (nSelectedIdx == 0 || nSelectedIdx > 4)
                {
                    sFirstRow = "";
                }
                else
                {
                    sFirstRow += ": ";
                }

                // Index 0 uses an empty SQL string literal instead of a column, so secondLine is
                // just the prefix.
                if (nSelectedIdx == 0)
                {
                    sSLfield = "''";
                }

                // The ? parameter is the prefix, joined in SQL to the chosen SecLine column; with
                // the left join, a case with no SecLine row gets a NULL secondLine, since SQLite
                // concatenation with NULL yields NULL.
                sSQL = String.Format("select Radnje.ccn, ?||{0} as secondLine, datum, txt from Radnje left join SecLine on radnje.ccn = SecLine.ccn order by datum asc", sSLfield);

                _lAllRadnjeToShow = await conn.QueryAsync<cConstants.strucRadnjeOverwiev>(sSQL, sFirstRow);

                nIdx = _lAllRadnjeToShow.Count - 1;
                // Walking from the end keeps RemoveAt from shifting rows not yet visited.
                while (nIdx >= 0)
                {
                    cConstants.strucRadnjeOverwiev sEl = _lAllRadnjeToShow[nIdx];
                    
                    if (sEl != null)
                    {
                        // Snapshot of the current row for the error log, taken before any field is
                        // changed.
                        sErrData = String.Format("{0}#{1}#{2}#{3}#{4}", sEl.ccn, sEl.datum, sEl.datumTxt, sEl.secondLine, sEl.txt);
                    }
                    else
                    {
                        sErrData = "null";
                    }

                    // Days from today to the action's date; negative means it is already past.
                    int nDif = (int)(sEl.datum.Date - dtToday).TotalDays;

                    if (nDif < 0)
                    {
                        _lAllRadnjeToShow.RemoveAt(nIdx);
                    }
                    else
                    {
                        String sWhen = "";
                        switch (nDif)
                        {
                            case 0:
                                sWhen = _mUtils.translate2Cyrillyc("danas");
                                break;
                            case 1:
                                sWhen = _mUtils.translate2Cyrillyc("sutra");
                                break;
                            case 2:
                                sWhen = _mUtils.translate2Cyrillyc("prekosutra");
                                break;
                            default:
                                {
                                    // Pravilno skloni riječ "dana" prema konvenciji
                                    string danaString = GetDanaString(nDif);
                                    sWhen = String.Format("{0} {1} {2}", _mUtils.translate2Cyrillyc("za"), nDif, danaString);
                                }
                                break;
                        }

                        // The result has the form "date time  |  relative day", e.g. an action
                        // five days ahead ends with "za 5 dana", all converted and upper-cased.
                        sEl.datumTxt = _mUtils.translate2Cyrillyc(String.Format("{0}  |  {1} ", sEl.datum.ToString("dd.MM.yyyy. HH:mm"), sWhen)).ToUpper();
                        sEl.txt = _mUtils.translate2Cyrillyc(RemoveDateFromTxt(sEl.txt));
                        sEl.secondLine = _mUtils.translate2Cyrillyc(sEl.secondLine);
                    }

                    nIdx--;
                }
            }
            catch (Exception err)
            {
                await _mUtils.insert2MobiErr("pageRadnje.GetData - radnje", String.Format("sMinDate nIdx={0}, listRow = {1}", nIdx, sErrData), err.Message);
            }

            IsBusy = false;

            return _lAllRadnjeToShow.Count;
        }

        /// <summary>
        /// Removes one parenthesised segment only when the text has exactly one '(' and one ')', in
        /// that order; any other shape is returned unchanged.
        /// </summary>
        private String RemoveDateFromTxt(String sIn)
        {
            int nIdx1P = sIn.IndexOf('(');
            int nIdx2P = sIn.IndexOf(')');

            if (nIdx1P == -1 || nIdx2P == -1 || nIdx1P >= nIdx2P)
            {
                return sIn;
            }

            if (sIn.LastIndexOf('(') != nIdx1P || sIn.LastIndexOf(')') != nIdx2P)
            {
                return sIn;
            }

            // The text before '(' and after ')' is joined and only the ends are trimmed, so "Abc
            // (xyz) def" becomes "Abc  def" with the inner double space kept.
            return String.Format("{0}{1}", sIn.Substring(0, nIdx1P), sIn.Substring(nIdx2P + 1)).Trim();
        }

        async void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection below raises this event again with a null item, which this
            // check ignores.
            if (e.SelectedItem == null)
            {
                return;
            }

            // Clearing the selection lets the same row be tapped again later.
            listView.SelectedItem = null;

            cConstants.strucRadnjeOverwiev item = (cConstants.strucRadnjeOverwiev)e.SelectedItem;

            // Opens the case by its ccn with an empty second argument, false as the third, and no
            // push animation.
            await Navigation.PushAsync(new pageCase(item.ccn, "", false), false);

        }
    }   

    /// <summary>
    /// Declares no members of its own, so it behaves as a plain Xamarin.Forms.Entry.
    /// </summary>
    public class CustomEntry : Xamarin.Forms.Entry
    {
    }

    /// <summary>
    /// Decides visibility from the text of the Label passed as the binding parameter, not from the
    /// bound value.
    /// </summary>
    public class ConvPicLineVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string sLeft = (parameter as Label).Text;

            if (String.IsNullOrEmpty(sLeft))
            {
                return false;
            }

            // Visible for any non-empty text except one starting with "iconMore", compared without
            // regard to case.
            return !sLeft.StartsWith("iconMore", StringComparison.CurrentCultureIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Passes the value back unchanged.
            return value;
        }
    }

    public class ConvLeftImgMargin : IValueConverter
    {
        public object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // Always yields a margin of 20, whatever the input.
            return 20d;
        }
        public object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}

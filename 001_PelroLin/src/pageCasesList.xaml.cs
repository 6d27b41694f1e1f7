/*
 * A Xamarin.Forms page that lists cases loaded through cUtils, lets the user search them, and
 * opens a case or an update page. The displayed list is _mUtils._lCasesToShow, while
 * _lAllCasesToShow keeps the unfiltered list so it can be restored when a search ends. Opening a
 * case stores its ccn in _sCcnToShow, so the next OnAppearing refreshes or removes just that row
 * instead of reloading everything.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelroLin
{
    public partial class pageCasesList : ContentPage        
	{
		private bool _bSearchActive { get; set; }
		cUtils _mUtils = new cUtils();
		string _sCcnToShow = "";
		string _Title = "";
		/// <summary>
		/// Unfiltered copy of the cases, filled on a full reload and copied back into the displayed
		/// list when a search is cleared.
		/// </summary>
		List<cConstants.strucCasesOverwiev> _lAllCasesToShow = new List<cConstants.strucCasesOverwiev>();
		public pageCasesList ()
		{
			InitializeComponent ();            
			entrySearch.Keyboard = Keyboard.Create (KeyboardFlags.None);
		}

		protected override async void OnAppearing()
		{
			DependencyService.Get<PelroLin.Persistence.IOrientation>().setPortraitOrientation();
			
			App.nav.CurrentPage.Title = _Title;
			App.nav.BarBackgroundColor =  cConstants._colorAppBlue;
			App.nav.BarTextColor = Color.White;

			// A full reload from the database happens only when no search is active and no case
			// has been opened.
			if (!_bSearchActive && _sCcnToShow.Length == 0)
			{
				IsBusy = true;
				await _mUtils.getCasesListFromDB(false, "");
				_lAllCasesToShow.Clear();
				_lAllCasesToShow.AddRange(_mUtils._lCasesToShow);				
				// The same list instance is reassigned, so ItemsSource is nulled first to force
				// the ListView to rebind and show changed rows.
				listView.ItemsSource = null;
				listView.ItemsSource = _mUtils._lCasesToShow;                
				IsBusy = false;
				bttnUpdate.IsVisible = false;
			}

			if (!String.IsNullOrEmpty(_sCcnToShow))
			{
				// Only a row whose updated flag is set gets its flag and more-icon reset.
				int nIdx = _mUtils._lCasesToShow.FindIndex(obj => obj.ccn.Equals(_sCcnToShow) && obj.updated);
				if (nIdx != -1)
				{
					_mUtils._lCasesToShow[nIdx].updated = false;                            //reset updated
					_mUtils._lCasesToShow[nIdx].moreImage = "iconMore.png";
					listView.ItemsSource = null;
					listView.ItemsSource = _mUtils._lCasesToShow;                
				}

				string sStatus = await _mUtils.GetCaseStatusFromDB(_sCcnToShow);
				if (sStatus.Equals(cConstants._sArchivedNow))
				{
					//remove archived case
					nIdx = _mUtils._lCasesToShow.FindIndex(obj => obj.ccn.Equals(_sCcnToShow));
					_mUtils._lCasesToShow.RemoveAt(nIdx);
					_lAllCasesToShow.RemoveAll(obj => obj.ccn.Equals(_sCcnToShow));
					listView.ItemsSource = null;
					listView.ItemsSource = _mUtils._lCasesToShow;
					await _mUtils.DeleteCaseFromDB(_sCcnToShow);           //Case is in status "archived now"   
					_sCcnToShow = "";                                      //reset if case is not in list anymore
				}
				
				//refresh pushIn Image
				nIdx = _mUtils._lCasesToShow.FindIndex(obj => obj.ccn.Equals(_sCcnToShow));
				if (nIdx != -1)
				{
					// Rows are compared as 0/1: a non-empty pushImage counts as 1, and Math.Sign
					// turns the push table count into 0 or 1, so a count of 3 with an empty image
					// gives 0 against 1 and sets the delivery icon.
					int nOldRows = String.IsNullOrEmpty(_mUtils._lCasesToShow[nIdx].pushImage) ? 0 : 1;
					int nNewRows = Math.Sign( await _mUtils.pushIsCaseInPushTable(_sCcnToShow) );
					if (nOldRows != nNewRows)
					{
						_mUtils._lCasesToShow[nIdx].pushImage = nNewRows == 0 ? "" : "iconDelivery";
						listView.ItemsSource = null;
						listView.ItemsSource = _mUtils._lCasesToShow;
					}
				}

				//remove unused files
				await _mUtils.fileSysClean();
			}

			entrySearch.Keyboard = Keyboard.Create(KeyboardFlags.None);
			_Title = _mUtils.translateString("Popis predmeta").ToUpper();
			App.nav.CurrentPage.Title = _Title;
		}

		async void Update_Clicked (System.Object sender, System.EventArgs e)
		{					
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Builds a comma-separated list of quoted ccns, e.g. A1 and B2 give 'A1','B2', for
			// pageMain.
			for (int i = 0; i < _mUtils._lCasesToShow.Count; i++)
			{
				sb.Append ( String.Format("'{0}'", _mUtils._lCasesToShow[i].ccn) );
				if (i < _mUtils._lCasesToShow.Count - 1)
				{
					sb.Append (",");
				}
			}
			
			await Navigation.PushAsync( new pageMain(sb.ToString()), false);
		}

		async void Handle_ItemSelected (object sender, SelectedItemChangedEventArgs e)
		{
			// Clearing SelectedItem below raises this event again with null, which this check
			// ignores; clearing it also lets the same row be tapped twice.
			if (e.SelectedItem == null)
			{
				return;
			}

			listView.SelectedItem = null;

			cConstants.strucCasesOverwiev st = (cConstants.strucCasesOverwiev)e.SelectedItem;
			_sCcnToShow = st.ccn;
			// The search text is handed on only while a search is active.
			await Navigation.PushAsync( new pageCase(st.ccn, _bSearchActive ? entrySearch.Text : "", false), false);
		}

		void Handle_SearchTextChanged (object sender, TextChangedEventArgs e)
		{
			if (entrySearch == null)
			{
				return;
			}

			if (!_bSearchActive)
			{
				return;
			}

			// Emptying the search box during a search restores the full list and ends search mode
			// without pressing Search.
			if (entrySearch.Text.Trim().Length == 0)
			{
				_mUtils._lCasesToShow.Clear();
				_mUtils._lCasesToShow.AddRange(_lAllCasesToShow);
				listView.ItemsSource = null;
				listView.ItemsSource = _mUtils._lCasesToShow;
				_bSearchActive = false;
				bttnUpdate.IsVisible = false;
			}
		}

		async void Search_Clicked (System.Object sender, System.EventArgs e)
		{
			bttnUpdate.IsVisible = false;

			// Text can be null, so it is replaced by an empty string before trimming.
			string sFilter = (entrySearch.Text ?? "").Trim();			
			
			if (sFilter.Length == 0)
			{
				if (_bSearchActive)
				{
					_mUtils._lCasesToShow.Clear();
					_mUtils._lCasesToShow.AddRange(_lAllCasesToShow);
					listView.ItemsSource = null;
					listView.ItemsSource = _mUtils._lCasesToShow;
				}
				_bSearchActive = false;                
			}
			else if (sFilter.Length < 3)
			{
				// Filters of one or two characters are rejected with an alert and the current list
				// stays shown.
				IsBusy = false;
				await DisplayAlert(_mUtils.translateString("Pretraga predmeta"), _mUtils.translateString("Pojmovi za pretragu moraju sadržavati najmanje tri karaktera"), "OK");
				listView.ItemsSource = _mUtils._lCasesToShow;
			}
			else
			{
				listView.ItemsSource = null;
				IsBusy = true;
				                
				int rowCnt = await _mUtils.searchCasesDB(sFilter);
				// A negative count from the search is reported with the same too-short message.
				if (rowCnt < 0)
				{					
					IsBusy = false;
					await DisplayAlert(_mUtils.translateString("Pretraga predmeta"), _mUtils.translateString("Pojmovi za pretragu moraju sadržavati najmanje tri karaktera"), "OK");
					listView.ItemsSource = _mUtils._lCasesToShow;
				}
				else
				{
					listView.ItemsSource = _mUtils._lCasesToShow;
					_bSearchActive = true;
					
					// The button shows the match count, e.g. 4 gives the translated "Ažuriraj 4
					// predmet(a)", and stays hidden when nothing matched.
					bttnUpdate.Text = String.Format("{0} {1} {2}", _mUtils.translateString("Ažuriraj"), rowCnt, _mUtils.translateString("predmet(a)"));
					bttnUpdate.IsVisible = (rowCnt > 0);
					IsBusy = false;
				}
								
			}
		}
	}
}

/*
 * Lets the user add, re-check or remove an account on the device. A password passed to the
 * constructor means an existing account, and updateLayout switches the controls to match. Both the
 * add and check buttons call accVerification, which posts the credentials, writes the returned
 * cases to the local DB through cUtils and returns a numeric status string. bttnCheck compares the
 * account case list before and after that call to report new and expired cases. `IsBusy` blocks
 * re-entry, and `_IsForcedCancel`, set in OnDisappearing, suppresses the result alert once the
 * page has gone.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Plugin.Connectivity.Abstractions;
using Plugin.Connectivity;
using System.Linq;

namespace PelroLin
{
	public partial class pageEditAccount : ContentPage
	{
		private cUtils _mUtils = new cUtils();
		private bool _IsForcedCancel = false;
		private bool _IsCheckAction = false;
		private string _sEntryPass;

		/// <summary>
		/// accVerification assigns its own new HttpClient to this field, so OnDisappearing cancels
		/// whichever client that call is using.
		/// </summary>
		HttpClient client = new HttpClient();

		protected override void OnDisappearing()
		{
			// The catch keeps leaving the page from failing if the client has already been
			// disposed.
			try
			{
				_IsForcedCancel = true;

				client.CancelPendingRequests();
			}
			catch (Exception) { }
		}

		public pageEditAccount()
		{
			InitializeComponent();
		}

		public pageEditAccount(string sUser, string sPass)
		{
			InitializeComponent();

			entryUser.Text = sUser;
			_sEntryPass = entryPass.Text = sPass;

			updateLayout ();
		}

		/// <summary>
		/// An empty stored password means adding: the Add button shows and both entries stay
		/// editable. A non-empty password means the account exists: the case count, Check and
		/// Deactivate show, and the entries are locked.
		/// </summary>
		async Task updateLayout()
		{
			int nAccCasesCount = await _mUtils.countDBRowsWithType(1);

			if (_sEntryPass.Length > 0)
			{
				lblAccCases.Text = string.Format (
					"{0}: {1}", 
					_mUtils.translateString("Broj predmeta vezanih za korisnički račun"), 
					nAccCasesCount);
			}

			bttnAdd.IsVisible = 
				_sEntryPass.Length <= 0;

			lineAdd.IsVisible = 
				_sEntryPass.Length <= 0;

			lblAccCases.IsVisible = 
				_sEntryPass.Length > 0;

			bttnDeactivate.IsVisible = 
				_sEntryPass.Length > 0;

			bttnCheck.IsVisible = 
				_sEntryPass.Length > 0;

			lineDeactivate.IsVisible = 
				_sEntryPass.Length > 0;
				
			entryUser.IsEnabled =
				_sEntryPass.Length <= 0;

			entryPass.IsEnabled = 
				_sEntryPass.Length <= 0;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			DependencyService.Get<Persistence.IOrientation>().setPortraitOrientation ();

			((NavigationPage)Application.Current.MainPage).BarBackgroundColor = 
				cConstants._colorAppBlue;
			App.nav.BarTextColor = Color.White;
			App.nav.CurrentPage.Title = 
				_mUtils.translateString("Korisnički račun").ToUpper();
		}

		async void bttnCancel_Clicked (object sender, EventArgs e)
		{
			await Navigation.PopAsync(false);
		}

		/// <summary>
		/// `_IsCheckAction` is set here and cleared again below.
		/// </summary>
		async void bttnCheck_Clicked (object sender, EventArgs e)
		{
			if (IsBusy) return;

			_IsCheckAction = true;

			lblAccCases.IsVisible = false;

			IsBusy = true;

			_IsForcedCancel = false;

			if (CrossConnectivity.Current.IsConnected)
			{
				// Snapshot the account's ccn list (type 1) before verification, because
				// accVerification rewrites those DB rows.
				await _mUtils.GetCcnListFromDB (1);
				List<string> lstBefore = new List<string> (_mUtils._lstCcn);					

				int _nRetCode;
				// A status that does not parse leaves `_nRetCode` at 0; only values of 0 or more
				// count as success.
				if (int.TryParse (
					await accVerification (entryUser.Text.Trim (), entryPass.Text.Trim ()), 
					out _nRetCode) && _nRetCode >= 0)
				{
					IsBusy = false;
					_IsCheckAction = false;

					await _mUtils.GetCcnListFromDB (1);
					List<string> lstAfter = new List<string> (_mUtils._lstCcn);
					// Set differences give the changes: before {A,B} and after {B,C} give new {C}
					// and expired {A}.
					List<string> lstNew = lstAfter.Except (lstBefore).ToList ();
					List<string> lstToUpdate = lstBefore.Except (lstAfter).ToList ();

					string sPromptText = "";

					if (lstNew.Count + lstToUpdate.Count == 0)
					{							
						sPromptText = 
							_mUtils.translateString("Nema promjena u spisku predmeta");
					}
					else
					{
						if (lstNew.Count > 0)
						{
							// More than five new cases are reported as a count; five or fewer are
							// listed one per line.
							if (lstNew.Count > 5)
							{
								sPromptText = string.Format ("{0}: {1}{2}",
									_mUtils.translateString("Novih predmeta"),	
									lstNew.Count, 
									Environment.NewLine);
							}
							else
							{
								string sTemp = 
									string.Format ("{0}:", 
										_mUtils.translateString("Novi predmet(i)")) + 
									Environment.NewLine;

								foreach (string s in lstNew)
								{
									sTemp += string.Format("{0}{1}", s, Environment.NewLine);
								}

								sPromptText = sTemp;
							}
						}

						if (lstToUpdate.Count > 0)
						{
							if (!string.IsNullOrEmpty(sPromptText))
							{
								sPromptText += Environment.NewLine;
							}

							if (lstToUpdate.Count > 5)
							{
								sPromptText += 
									string.Format ("{0} {1} {2}{3}", 
										_mUtils.translateString("Istekao uvid za"),	
										lstToUpdate.Count, 
										_mUtils.translateString("predmet(a)"),
										Environment.NewLine);
							}
							else
							{
								string sTemp = 
									string.Format ("{0}: ", 
										_mUtils.translateString("Istekao uvid")) + 
									Environment.NewLine;

								foreach (string s in lstToUpdate)
								{
									sTemp += string.Format("{0}{1}", s, Environment.NewLine);
								}

								sPromptText += sTemp;
							}
						}
					}

					if (!string.IsNullOrEmpty (sPromptText))
					{
						// Without new cases there is nothing to fetch, so the page only shows the
						// alert and returns to the root.
						if (lstNew.Count == 0) //just show info - no update nessesary
						{
							await DisplayAlert(
								_mUtils.translateString("Korisnički račun"), sPromptText, "OK");

							await Navigation.PopToRootAsync(true);
						}
						else //ask if update is wanted
						{
							// Builds a quoted, comma-separated ccn list for pageMain: new {C,D}
							// becomes 'C','D' once the trailing comma is trimmed.
							System.Text.StringBuilder sbToUpdate = new System.Text.StringBuilder();

							foreach (string s in lstNew)
							{
								sbToUpdate.Append(string.Format("'{0}',", s));
							}

							string sYes = 
								_mUtils.translateString("Ažuriraj nove");
							if (await DisplayAlert(
								_mUtils.translateString("Korisnički račun"), sPromptText, sYes, "OK"))
							{
								await Navigation.PushAsync (new pageMain(
									sbToUpdate.ToString().TrimEnd(',')), false);
							}
							else
							{
								await Navigation.PopToRootAsync(true);
							}
						}
					}
				}
				else
				{
					IsBusy = false;
					// Only -3 (cancelled or timed out) gets the retry message; -1, -2 and
					// unparsable results show the communication error.
					await DisplayAlert(_mUtils.translateString("Korisnički račun"),
						_mUtils.translateString(_nRetCode == -3 ? "Neuspjela provjera korisničkog računa. Molimo pokušajte ponovo." : "Greška u internet komunikaciji"),
						"OK");
				}
			}

			updateLayout ();

			IsBusy = false;
			_IsCheckAction = false;
		}

		async void bttnAdd_Clicked (object sender, EventArgs e)
		{
			if (IsBusy) return;

			// Both fields are required; focus goes to the user field if it is empty, otherwise to
			// the password field.
			if (string.IsNullOrEmpty(entryUser.Text) ||
			    string.IsNullOrEmpty (entryPass.Text))
			{
				await DisplayAlert(_mUtils.translateString("Korisnički račun"), 
				                   _mUtils.translateString("Unesite korisničko ime i lozinku."), 
				                   "OK");

				if (string.IsNullOrEmpty (entryUser.Text))
					entryUser.Focus ();
				else
					entryPass.Focus ();

				return;
			}

			lblAccCases.IsVisible = false;

			IsBusy = true;

			_IsForcedCancel = false;

			await DoHttpTask ();

			updateLayout ();

			IsBusy = false;
		}

		async void bttnDeactivate_Clicked (object sender, EventArgs e)
		{			
			await unregisterAccount ();
		}

		/// <summary>
		/// The answer is compared with the translated "Isključi" text, so both strings must come
		/// from the same translateString call. Cases are deleted before the account properties.
		/// </summary>
		async Task unregisterAccount()
		{			
			string sQuestion = _mUtils.translateString(
				"Jeste li sigurni da želite isključiti korisnički račun iz pregleda na ovom uređaju?");

			string sAnswer = await DisplayActionSheet(sQuestion, 
				_mUtils.translateString (
					"Odustani"),
				_mUtils.translateString (
					"Isključi")
				);

			if (sAnswer != _mUtils.translateString (
				"Isključi"))
				return;

			await _mUtils.deleteDB_all_account_cases ();
			_mUtils.delAccProperties ();

			await Navigation.PopAsync (false);
		}

		async Task<int> DoHttpTask()
		{
			// -2 stays when there is no connection, so the offline message is shown without a
			// request.
			string sMyRet = "-2";

			if (CrossConnectivity.Current.IsConnected)
			{
				sMyRet = await accVerification (
					entryUser.Text.Trim (), 
					entryPass.Text.Trim()
				);
			}

			Int16 nRetCode = -2;
			// A string that fails to parse, including a row count above Int16.MaxValue (32767),
			// makes `nRetCode` 0 and shows the bad-credentials message.
			Int16.TryParse (sMyRet, out nRetCode);
			string sInfo = "";
			IsBusy = false;

			switch (nRetCode)
			{				
			case -3: 
				sInfo = _mUtils.translateString("Neuspjela provjera korisničkog računa. Molimo pokušajte ponovo.");
				break;
			case -2: 
				sInfo = _mUtils.translateString("Nema internet konekcije");
				break;
			case -1: 
				sInfo = _mUtils.translateString("Greška u internet komunikaciji");
				break;
			case 0: 
				sInfo = string.Format("{0} {1} {2}",
					_mUtils.translateString("Korisničko ime ili lozinka nisu ispravni"),
					_mUtils.translateString("ili"),
					_mUtils.translateString("korisničkom računu nije pridružen niti jedan predmet."));
				break;
			default: 
				sInfo = string.Format("{0}. {1} {2}.",
					_mUtils.translateString("Korisnički račun je verifikovan"), 
					_mUtils.translateString("Broj povezanih predmeta je"),
					nRetCode
				);
				break;
			}

			if (!_IsForcedCancel)
			{
				await DisplayAlert( 
					_mUtils.translateString("Unos korisničkog računa"),                             
					sInfo, "OK");
			}

			// Credentials are saved to the application properties and the page closes only when at
			// least one case row was inserted.
			if (nRetCode > 0)
			{
				Application.Current.Properties ["AccUsername"] = 
					entryUser.Text.Trim ();
				Application.Current.Properties ["AccPassword"] = 
					entryPass.Text.Trim ();

				await Application.Current.SavePropertiesAsync ();

				await Navigation.PopAsync (false);
			}			

			return nRetCode;
		}

		/// <summary>
		/// Returns a status string: "-3" if the request was cancelled or timed out, "-1" on a
		/// non-OK status or other exception, "0" if the response has no json section, otherwise the
		/// number of rows accJson2DB inserted.
		/// </summary>
		public async Task<string> accVerification (string user, string pass)
		{
			string sUrl = cConstants._sApiUrl;
			string sUrlPart = string.Format("{0}oGetAccountCases", sUrl);

			using (client = new HttpClient())
			{
				var values = new Dictionary<string, string>
				{
					{ "usrnme", user },
					{ "pass", pass },
					{ "p_nadimak", "" },
					{ "p_client_info", cConstants._version }
				};
				var content = new FormUrlEncodedContent (values);
				content.Headers.Add ("Application", "json");

				try
				{							
					// 500 seconds with the current constant; when the timeout expires, the call
					// throws a TaskCanceledException.
					client.Timeout = TimeSpan.FromSeconds (
						cConstants._timeoutHttpsVerifyAcc);						

					CancellationToken ct = 
						new System.Threading.CancellationTokenSource ().Token;

					HttpResponseMessage response = 
						await client.PostAsync (sUrlPart, content, ct);
						
					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{				
						string s = "";

						using (Stream stream = await response.Content.ReadAsStreamAsync())
						using (StreamReader reader = new StreamReader(stream))
						{
							s = reader.ReadToEnd ();
						}

						// Only the text between the "json" tags is used; the rest of the body is
						// discarded.
						string sRetJson = _mUtils.ExtractStringBetweenTags (s, "json");

						if (sRetJson.Length > 0)
						{                            
							int nRowsInserted = 
								await _mUtils.accJson2DB(sRetJson).ConfigureAwait(false);

							return nRowsInserted.ToString();
						}
						else
						{
							return "0";
						}
	                            
					}
					else
					{
						await _mUtils.insert2MobiErr("pageEditAccount.accVerification http",
							response.StatusCode.ToString (), response.RequestMessage.ToString ());

						return "-1";
					}
				}
				catch (Exception ex)
				{
					// Cancellation, from the timeout or from CancelPendingRequests, is detected by
					// its exception message and is not logged.
					if (ex.Message.Equals (
						"A task was canceled."))
					{
						return "-3";
					}

					// The error log records only the username, not the password.
					await _mUtils.insert2MobiErr("accVerification",
						string.Format("user = {0}", user), ex.Message);	                        

					return "-1";
				}
			}
		}
	}
}

/*
 * Each test starts its own Court process with a fresh copy of the data file and a new Phone
 * process, then drives the phone with text commands. Each command returns the next printed screen,
 * and the test checks that screen text and the lines the Court printed. Ready is the shared start:
 * it accepts the licence, adds the demo account and leaves the phone on the case list. Open and
 * Subscribe assume the case list is showing, so they must run after Ready. Because of the order of
 * the `using var` declarations, the phone is disposed before the court.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PelroLin.Tests
{
    // JOBS 14, 16, 17, 19, 20, 21, 23 and the offline update, each from the app's start on a new phone.
    public class PhoneJobsTests
    {
        /// <summary>
        /// Both strings are case rows as the list shows them; the push lines that Subscribe expects
        /// tie P to the court's case 5001/1.
        /// </summary>
        const string P = "65 0 P 012345 21 P", Mal = "65 0 Mal 023456 22 Mal";
        /// <summary>
        /// This is P's hearing row, and its 2027 date keeps it in the future; the calendar tests
        /// tap this exact text.
        /// </summary>
        const string Hearing = "Ročište: Pripremno ročište (15.03.2027 09:00:00) sudnica 5";

        // Licence accepted, the demo account added in settings (second line picked first when given) and,
        // unless told not to, all cases updated: the case list is shown.
        static Phone Ready(Court court, bool update = true, string secondLine = null)
        {
            // The constructor already reads the first screen, the licence page, so Accept has
            // something to answer.
            var phone = new Phone(court);
            phone.Accept();
            if (secondLine != null)
            {
                // The second-line choice is made before the account is added, so the cases are
                // listed with it from the start; Job16 relies on this for the calendar title.
                phone.Do("tap POSTAVKE");
                phone.Do("pick pickCaseList2ndLine " + secondLine);
                phone.Do("back");
            }
            // The copied court data links three cases to the demo login, and the count alert must
            // be answered and left before the menu returns.
            Assert.Contains("Broj povezanih predmeta je 3.", phone.AddAccount("demo", "demo123"));
            phone.Do("answer OK");
            phone.Do("back");
            // Skipping the update leaves all three cases pending, which the offline test needs for
            // its "(3)" count.
            if (update)
                Assert.Contains("(pageCasesList)", phone.Do("tap AŽURIRAJ SVE PREDMETE"));
            return phone;
        }

        // From the case list: the case page, with the first visit's pull-to-refresh hint closed.
        static string Open(Phone phone, string ccn)
        {
            // Rows are picked by their visible text, so the ccn must match the list exactly.
            string screen = phone.Do("row " + ccn);
            Assert.Contains($"=== {ccn}  (pageCase)", screen);
            // The hint shows only on a case's first visit, so a later Open of the same case
            // returns the page directly.
            return screen.Contains("Za ažuriranje podataka prevucite prema dolje") ? phone.Do("answer OK") : screen;
        }

        // Case 65 0 P subscribed on its page; back on the case list.
        static void Subscribe(Phone phone, Court court)
        {
            Open(phone, P);
            // The switch starts off on a new phone, so a single toggle subscribes.
            Assert.Contains("SWITCH switchNotification = on", phone.Do("toggle switchNotification"));
            // Expect polls for up to five seconds, because the Court prints through an
            // asynchronous pipe.
            court.Expect("PUSH insert token=phone-push-token case=5001/1 1");
            phone.Do("back");
        }

        [Fact]
        public void Job14_ViewableDocumentIsDownloadedAndOpened()
        {
            using var court = new Court();
            using var phone = Ready(court);
            Open(phone, P);
            Assert.Contains("=== DOKUMENTI  (pageAllDocuments)", phone.Do("tap PRIKAŽI SVE DOKUMENTE"));
            string screen = phone.Do("row Presuda od 12.05.2025");
            Assert.Contains($"VIEWER {phone.Folder}/storage/downloads/vstvbih/presuda_65_0_p_012345.pdf application/pdf", screen);
            string file = Path.Combine(phone.Folder, "storage", "Downloads", "vstvbih", "presuda_65_0_p_012345.pdf");
            // The file that the VIEWER line names must really be on the phone's disk and begin
            // with a PDF header.
            Assert.StartsWith("%PDF-", File.ReadAllText(file));
        }

        [Fact]
        public void Job14_NotViewableAndNoViewerAreAnnounced()
        {
            using var court = new Court();
            using var phone = Ready(court);
            Open(phone, P);
            Assert.Contains("ALERT Pregled dokumenta: Dokument nije raspoloživ za pregled. [OK]", phone.Do("row Zapisnik s ročišta od 03.04.2025"));
            // The alert has to be dismissed before the next row can be tapped.
            phone.Do("answer OK");
            string docx = phone.Do("row Podnesak tužitelja od 20.02.2025");
            Assert.Contains("ALERT Pregled dokumenta: Da biste otvorili ovaj dokument, neophodno je da instalirate preglednik za "
                + "vnd.openxmlformats-officedocument.wordprocessingml.document datoteke. [OK]", docx);
            Assert.DoesNotContain("VIEWER", docx);
            // the page's list comes back after the download's spinner
            Assert.Contains("PRIKAŽI SVE DOKUMENTE", phone.Do("answer OK"));
            // The Court rereads its file on every request, so the next tap already sees the
            // changed extension, and the alert names the raw extension instead.
            court.Edit(data => data.Replace("podnesak_tuzitelja.docx", "podnesak_tuzitelja.xyz"));   // a type without a MIME type
            Assert.Contains("instalirate preglednik za xyz datoteke. [OK]", phone.Do("row Podnesak tužitelja od 20.02.2025"));
        }

        [Fact]
        public void Job16_FutureHearingGoesIntoTheCalendar()
        {
            using var court = new Court();
            // With this second line, the calendar title carries more than the bare case number.
            using var phone = Ready(court, secondLine: "BROJ PREDMETA I SUDIJU");
            Open(phone, P);
            string editor = phone.Do("row " + Hearing);
            // The first calendar use asks for permission before the editor opens.
            Assert.Contains("PERMISSION Calendar asked", editor);
            // The event ends one hour after the hearing time: 09:00 gives 10:00.
            Assert.Contains($"EDITOR CALENDAR title={P} - Amra Hodžić description={P}: {Hearing} begin=2027-03-15 09:00 end=2027-03-15 10:00 location=Općinski sud u Sarajevu", editor);
            string saved = phone.Do("save");
            // If nothing matches, Value is the empty string, so the NotEqual check proves that a
            // numeric event id was printed.
            string id = Regex.Match(saved, @"CALENDAR SAVED (\d+)").Groups[1].Value;
            Assert.NotEqual("", id);
            Assert.Contains($"- {Hearing} | {{iconCalendarDone.png}}", saved);
            // A hearing that is already saved opens its stored event by that id instead of the
            // editor.
            Assert.Contains("CALENDAR VIEW " + id, phone.Do("row " + Hearing));
        }

        [Fact]
        public void Job16_DeniedPermissionAndPastHearingOpenNoEditor()
        {
            using var court = new Court();
            using var phone = Ready(court);
            // The denial is set before the tap, so the permission request is refused.
            phone.Do("deny");
            Open(phone, P);
            string denied = phone.Do("row " + Hearing);
            Assert.Contains("ALERT Pristup kalendaru: Ovoj aplikaciji je zabranjen pristup kalendaru. / Postavke možete promijeniti na: /", denied);
            Assert.DoesNotContain("EDITOR", denied);
            phone.Do("answer OK");
            phone.Do("back");
            // Permission is granted again so that the missing PERMISSION line below comes from the
            // hearing being in the past, not from a refusal.
            phone.Do("grant");
            const string past = "Ročište: Pripremno ročište (12.09.2024 09:00:00) sudnica 2";
            // AppendLine may write "\r\n", so carriage returns are removed before matching the
            // "\n"-terminated row.
            Assert.Contains($"  - {past}\n", Open(phone, Mal).Replace("\r", ""));
            string tapped = phone.Do("row " + past);
            Assert.DoesNotContain("PERMISSION", tapped);
            Assert.DoesNotContain("EDITOR", tapped);
            Assert.DoesNotContain("ALERT", tapped);
        }

        [Fact]
        public void Job17_NotificationSwitchSubscribesAndUnsubscribes()
        {
            using var court = new Court();
            using var phone = Ready(court);
            Subscribe(phone, court);
            // Subscribe ends on the case list, where the subscribed case now carries a delivery
            // icon.
            Assert.Contains($"  - {{iconDelivery}} | {P} | {{iconMore.png}}", phone.Screen);
            // This is P's second visit, so Open returns the page without the hint, and the switch
            // is remembered as on.
            Assert.Contains("SWITCH switchNotification = on", Open(phone, P));
            phone.Do("toggle switchNotification");
            court.Expect("PUSH delete token=phone-push-token case=5001/1 1");
            // After unsubscribing, the row loses its delivery icon.
            Assert.Contains($"  - {P} | {{iconMore.png}}", phone.Do("back"));
        }

        [Fact]
        public void Job19_NotificationOpensAndRefreshesTheSubscribedCase()
        {
            using var court = new Court();
            using var phone = Ready(court);
            Subscribe(phone, court);
            // The notification arrives while the app is off the case list.
            phone.Do("back");
            string screen = phone.Do("notify " + P);
            Assert.Contains($"=== {P}  (pageCase)", screen);
            Assert.Contains("SWITCH switchNotification = on", screen);
            // the last-update row is coloured as updated (LightGreen)
            Assert.Matches(@"\{iconInfo.png\} \| Zadnje ažuriranje: / [^|]+ \| \(bg #FF90EE90\)", screen);
        }

        [Fact]
        public void Job19_NotificationForUnsubscribedCaseOrOfflineDoesNotRefresh()
        {
            using var court = new Court();
            using var phone = Ready(court);
            Subscribe(phone, court);
            phone.Do("back");
            string screen = phone.Do("notify " + Mal);
            Assert.Contains("(pageMain)", screen);
            Assert.DoesNotContain("(pageCase)", screen);
            // An unsubscribed case is not opened; the app stays on the menu and reports the miss
            // to the court.
            court.Expect($"ERR p_source=pageMain push read p_params= p_description=[{Mal}] nije pronadjen u spisku i nije prikazan");

            // Offline, the notification still opens the subscribed case, but its refresh fails
            // with the connection alert.
            phone.Do("offline");
            screen = phone.Do("notify " + P);
            Assert.Contains($"=== {P}  (pageCase)", screen);
            Assert.Contains("ALERT Ažuriranje podataka: Nema internet konekcije [OK]", screen);
            // With the refresh failed, the last-update row is not coloured as updated.
            Assert.DoesNotContain("(bg #FF90EE90)", phone.Do("answer OK"));
        }

        [Fact]
        public void Job20_NewTokenMovesTheSubscriptionsAndIsUsedAfterwards()
        {
            using var court = new Court();
            using var phone = Ready(court);
            Subscribe(phone, court);
            phone.Do("token NEWTOKEN");
            // The token change makes the app ask the court to move the existing subscription to
            // the new token.
            court.Expect("PUSH token phone-push-token->NEWTOKEN 1");
            Open(phone, P);
            phone.Do("toggle switchNotification");
            court.Expect("PUSH delete token=NEWTOKEN case=5001/1 1");
        }

        [Fact]
        public void Job21_UnsubscribeLeftPendingIsSentAtTheNextStart()
        {
            // The folder is kept so that the second Phone starts on the same storage and finds the
            // pending request.
            string folder;
            using (var court = new Court())
            using (var phone = Ready(court))
            {
                Subscribe(phone, court);
                Open(phone, P);
                // Court.Dispose swallows errors, so the second dispose at the end of the using
                // block does not throw.
                court.Dispose();   // the court's server can't be reached while the user switches off
                // The switch still turns off on the phone even though the request cannot be
                // delivered.
                Assert.Contains("SWITCH switchNotification = off", phone.Do("toggle switchNotification"));
                folder = phone.Folder;
            }
            // The new Court takes a new free port, and the new Phone is given its Url.
            using var back = new Court();   // reachable again when the app next starts on the same phone
            using var again = new Phone(back, folder);
            // The expected text stops before the trailing count, so any count matches.
            back.Expect("PUSH delete token=phone-push-token case=5001/1 ");
            Assert.Contains($"  - {P} | {{iconMore.png}}", again.Do("tap PRIKAŽI PREDMETE"));
        }

        [Fact]
        public void LanguageChangeWithSubscribedCasesAsksToUpdateThem()
        {
            using var court = new Court();
            using var phone = Ready(court);
            Subscribe(phone, court);
            phone.Do("back");
            phone.Do("tap POSTAVKE");
            Assert.Contains("ALERT Promjena jezika: Da bi obavijesti o promjenama u predmetima bile na novoizabranom jeziku, morate ažurirati te predmete.",
                phone.Do("pick pickLanguage HRVATSKI"));
        }

        [Fact]
        public void Job23_ClearingTheSearchBoxRestoresTheList()
        {
            using var court = new Court();
            using var phone = Ready(court);
            phone.Do("type entrySearch Mal");
            string found = phone.Do("tap Traži");
            // The update button counts only the one case left after filtering.
            Assert.Contains("[Ažuriraj 1 predmet(a)]", found);
            Assert.DoesNotContain(P, found);
            string cleared = phone.Do("clear entrySearch");
            Assert.Contains("ENTRY entrySearch = \"\"", cleared);
            // Clearing the box drops the filtered update button and brings all three linked cases
            // back.
            Assert.DoesNotContain("[Ažuriraj", cleared);
            foreach (string ccn in new[] { P, Mal, "09 0 P 034567 19 Gž" })
                Assert.Contains($"  - {ccn} | {{iconMore.png}}", cleared);
        }

        [Fact]
        public void OfflineUpdateAllOnlySaysThereIsNoConnection()
        {
            using var court = new Court();
            // Without an update, all three cases are still pending.
            using var phone = Ready(court, update: false);
            phone.Do("offline");
            Assert.Contains("ALERT Ažuriranje podataka: Nema internet konekcije [OK]", phone.Do("tap AŽURIRAJ SVE PREDMETE"));
            // The count stays at 3, so nothing was updated.
            Assert.Contains("[AŽURIRAJ SVE PREDMETE (3)]", phone.Do("answer OK"));
            Assert.Contains("(pageMain)", phone.Screen);
            // The pause gives any update request time to appear in the Court's piped log before it
            // is checked.
            Thread.Sleep(500);
            Assert.DoesNotContain("p_action=update", court.Log);
        }
    }
}

/*
 * Drives a simulated phone against a local Court fixture using text commands such as tap, row,
 * type, pick, answer, back, refresh and wait. Each test checks the string a command returns, plus
 * what the court recorded, through court.Expect and court.Log. Every test creates its own Court
 * and Phone. A few tests dispose the court by hand partway through, so the phone's later requests
 * end in a communication-error alert. WithAccount and WithSingle build the two usual starting
 * states. EditData rewrites the court's JSON data file between steps, and Case and Count are small
 * lookups over that JSON and over returned text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace PelroLin.Tests
{
    // The jobs that talk to the court: set-up, language, second line, account, single cases, updates, the case list and case page,
    // the "show all" pages and the upcoming hearings (JOBS 2-15, 18, 22).
    public class CourtJobsTests
    {
        /// <summary>
        /// Case numbers shared by the tests. Sarajevo, Mostar and Archived come back with the demo
        /// account, whose check reports 3 cases. Single is added on its own with SingleCode.
        /// </summary>
        const string Sarajevo = "65 0 P 012345 21 P";
        const string Mostar = "65 0 Mal 023456 22 Mal";
        const string Archived = "09 0 P 034567 19 Gž";
        const string Single = "51 0 K 045678 23 K";
        /// <summary>
        /// Twenty characters. The add test types it split by spaces as "AB12C D34EF 56GH7 8JK90"
        /// and it is still accepted, while its ten-character prefix is rejected as an invalid code.
        /// </summary>
        const string SingleCode = "AB12CD34EF56GH78JK90";

        /// <summary>
        /// Picks the add-case row, fills the number, code and description entries, and returns the
        /// string from tapping bttnAdd so callers can assert on the alert. The caller must already
        /// be on the settings page and must answer the alert afterwards. With the default desc, the
        /// description entry gets an empty value.
        /// </summary>
        static string AddSingle(Phone phone, string ccn, string code, string desc = "")
        {
            phone.Do("row DODAJTE NOVI SUDSKI PREDMET");
            phone.Do("type entryCcn " + ccn);
            phone.Do("type entryWacc " + code);
            phone.Do("type entryDesc " + desc);
            return phone.Do("tap bttnAdd");
        }

        // A phone past the licence with the demo account stored, back on the menu.
        static Phone WithAccount(Court court)
        {
            // Answering OK dismisses the verification alert that AddAccount leaves open, and back
            // returns to the menu. The caller owns the returned phone and disposes it.
            var phone = new Phone(court);
            phone.Accept();
            phone.AddAccount("demo", "demo123");
            phone.Do("answer OK");
            phone.Do("back");
            return phone;
        }

        // A phone past the licence with the single case stored by its access code, back on the menu.
        static Phone WithSingle(Court court)
        {
            var phone = new Phone(court);
            phone.Accept();
            // Settings are opened with cmdPostavke first, because AddSingle begins by picking a
            // row on that page.
            phone.Do("tap cmdPostavke");
            AddSingle(phone, Single, SingleCode);
            phone.Do("answer OK");
            phone.Do("back");
            return phone;
        }

        /// <summary>
        /// Reads the court's whole data file as a JSON tree, lets the caller change it in place,
        /// and writes the result back to the same file. If the file does not parse, Parse throws
        /// before change runs.
        /// </summary>
        static void EditData(Court court, Action<JsonNode> change)
        {
            var data = JsonNode.Parse(File.ReadAllText(court.DataFile));
            change(data);
            File.WriteAllText(court.DataFile, data.ToJsonString());
        }

        /// <summary>
        /// Returns the first entry in data["cases"] whose ccn equals the given number. First throws
        /// InvalidOperationException when nothing matches, so a mistyped case number stops the test
        /// at setup.
        /// </summary>
        static JsonNode Case(JsonNode data, string ccn) => data["cases"].AsArray().First(c => (string)c["ccn"] == ccn);

        /// <summary>
        /// Counts matches by splitting: "a x b x" split on "x" gives three pieces, so two matches.
        /// Overlapping matches are not counted twice, because "aaa" split on "aa" gives two pieces,
        /// so one.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void FirstRunFetchesSetUpAndAnUpdatedAppReportsItsVersion()
        {
            // Right after the licence the cases button shows disabled, and the court must already
            // have logged an install.
            using var court = new Court();
            using var phone = new Phone(court);
            string menu = phone.Accept();
            Assert.Contains("[PRIKAŽI PREDMETE] (disabled)", menu);
            court.Expect("LOG p_action=install");

            // A plain restart must leave exactly one install in the log and no update.
            phone.Restart();
            Assert.Equal(1, Count(court.Log, "p_action=install"));
            Assert.DoesNotContain("p_action=update", court.Log);

            phone.Restart(() =>
            {
                using var db = new SQLite.SQLiteConnection(Path.Combine(phone.Folder, "private", "VSTVSQLite.db3"));
                db.Execute("update SystemVar set value = ? where name = ?", "2.9.0.29", "AppVer");
            });
            court.Expect("p_action=update 2.9.0.29->3.0.0.30");
        }

        [Fact]
        public void SecondLineIsStoredAndShownUnderEachCase()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            // The second-line choice is made before any account exists and survives a restart; the
            // settings page shows it once the account is added.
            phone.Do("tap POSTAVKE");
            phone.Do("pick pickCaseList2ndLine BROJ PREDMETA I SUD");
            phone.Restart();
            phone.AddAccount("demo", "demo123");
            Assert.Contains("PICKER pickCaseList2ndLine = \"BROJ PREDMETA I SUD\"", phone.Do("answer OK"));
            phone.Do("back");
            // With this choice, the court name follows the case number in the case list and in the
            // hearings list.
            Assert.Contains("  - " + Sarajevo + " | Sud: Općinski sud u Sarajevu", phone.Do("tap AŽURIRAJ SVE"));
            phone.Do("back");
            Assert.Contains("| " + Sarajevo + " | Sud: Općinski sud u Sarajevu | Pripremno ročište", phone.Do("tap PRIKAŽI RADNJE"));
        }

        [Fact]
        public void LanguagePackChangesTheCaptions()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            phone.Do("tap cmdPostavke");
            // The Cyrillic pack renames the settings captions and, back on the menu, the still
            // disabled cases button.
            string settings = phone.Do("pick pickLanguage СРПСКИ - ЋИРИЛИЦА");
            Assert.Contains("=== ПОДЕШАВАЊА", settings);
            Assert.Contains("ДОДАЈТЕ НОВИ КОРИСНИЧКИ НАЛОГ", settings);
            Assert.Contains("[ПРИКАЖИ ПРЕДМЕТЕ] (disabled)", phone.Do("back"));

            // a search typed in Cyrillic finds the cases, whose data is in Latin
            phone.Do("tap cmdPostavke");
            // From here rows are picked by their Cyrillic captions, while entries and buttons keep
            // their control names.
            phone.Do("row ДОДАЈТЕ НОВИ КОРИСНИЧКИ НАЛОГ");
            phone.Do("type entryUser demo");
            phone.Do("type entryPass demo123");
            phone.Do("tap bttnAdd");
            phone.Do("answer OK");
            phone.Do("back");
            phone.Do("tap bttnAzuriraj");
            phone.Do("type entrySearch сарајеву");
            string found = phone.Do("tap bttnSearch");
            Assert.Contains(Sarajevo, found);
            Assert.DoesNotContain(Mostar, found);
        }

        [Fact]
        public void FailedLanguageDownloadPutsThePickerBack()
        {
            // The court is created without using because it is disposed by hand once settings are
            // open, so the download behind the pick fails and the picker falls back to BOSANSKI.
            var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            phone.Do("tap cmdPostavke");
            court.Dispose();
            string settings = phone.Do("pick pickLanguage HRVATSKI");
            Assert.Contains("ALERT Promjena jezika: Greška u internet komunikaciji", settings);
            Assert.Contains("PICKER pickLanguage = \"BOSANSKI\"", settings);
        }

        [Fact]
        public void AccountIsVerifiedAndItsCasesStored()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            // The alert gives the number of cases linked to the account, here 3, and the menu's
            // update-all button repeats it.
            Assert.Contains("ALERT Unos korisničkog računa: Korisnički račun je verifikovan. Broj povezanih predmeta je 3.", phone.AddAccount("demo", "demo123"));
            Assert.Contains("  - demo", phone.Do("answer OK"));
            Assert.Contains("[AŽURIRAJ SVE PREDMETE (3)]", phone.Do("back"));
        }

        [Fact]
        public void AccountEntryErrors()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            // An empty password brings a prompt to enter both fields. A wrong one then fails at
            // the court, and after both errors the settings list still shows the add-account row.
            Assert.Contains("ALERT Korisnički račun: Unesite korisničko ime i lozinku.", phone.AddAccount("demo", ""));
            phone.Do("answer OK");
            phone.Do("type entryPass wrong");
            Assert.Contains("ALERT Unos korisničkog računa: Korisničko ime ili lozinka nisu ispravni ili korisničkom računu nije pridružen niti jedan predmet.", phone.Do("tap bttnAdd"));
            phone.Do("answer OK");
            Assert.Contains("  - DODAJTE NOVI KORISNIČKI RAČUN", phone.Do("back"));
        }

        [Fact]
        public void AccountCheckListsNewAndExpiredCasesAndUpdatesTheNewOnes()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            // The working data file is kept here so it can be restored after the broken-JSON step.
            string good = File.ReadAllText(court.DataFile);
            court.Edit(_ => "{");   // the court's server fails
            phone.Do("tap cmdPostavke");
            phone.Do("row demo");
            Assert.Contains("ALERT Korisnički račun: Greška u internet komunikaciji", phone.Do("tap bttnCheck"));
            phone.Do("answer OK");
            court.Edit(_ => good);

            // Setting the account's parties to 101 and 6011 changes which cases belong to it. The
            // check then lists Single as new and Mostar under expired access.
            EditData(court, data => data["accounts"][0]["parties"] = new JsonArray("101", "6011"));
            string check = phone.Do("tap bttnCheck");
            Assert.Contains("ALERT Korisnički račun: Novi predmet(i): / " + Single, check);
            Assert.Contains("Istekao uvid:", check);
            Assert.Contains(Mostar, check.Substring(check.IndexOf("Istekao uvid:")));
            // Choosing to update the new cases must log a filtered update with one UF status.
            phone.Do("answer Ažuriraj nove");
            court.Expect("LOG p_action=Update filtered");
            court.Expect("Status: [ UF: 1, ]");
        }

        [Fact]
        public void RemovedAccountTakesItsCases()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            // Deactivation asks through a sheet, and only Isključi removes the account. After that
            // the update-all count drops to 0 and the button is disabled.
            phone.Do("tap cmdPostavke");
            phone.Do("row demo");
            Assert.Contains("SHEET Jeste li sigurni da želite isključiti korisnički račun iz pregleda na ovom uređaju?", phone.Do("tap bttnDeactivate"));
            Assert.Contains("(pageEditAccount)", phone.Do("back"));   // a dismissed sheet keeps the account
            phone.Do("tap bttnDeactivate");
            Assert.Contains("  - DODAJTE NOVI KORISNIČKI RAČUN", phone.Do("answer Isključi"));
            Assert.Contains("[AŽURIRAJ SVE PREDMETE (0)] (disabled)", phone.Do("back"));
        }

        [Fact]
        public void SingleCaseIsAddedShownAndRemoved()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            phone.Do("tap cmdPostavke");
            // The code is typed with spaces and a description, and the stored row shows the number
            // followed by that description.
            Assert.Contains("ALERT Novi sudski predmet: Predmet je uspješno dodan u listu!", AddSingle(phone, Single, "AB12C D34EF 56GH7 8JK90", "Moj predmet"));
            Assert.Contains("  - " + Single + " | Moj predmet", phone.Do("answer OK"));
            phone.Do("back");
            // Opening the case from the updated list and switching notifications on must make the
            // court record a push insert for this phone's token.
            phone.Do("tap AŽURIRAJ SVE");
            phone.Do("row " + Single);
            phone.Do("answer OK");
            phone.Do("toggle switchNotification");
            court.Expect("PUSH insert token=phone-push-token case=6001/1 1");
            phone.Do("back");
            phone.Do("back");
            phone.Do("tap cmdPostavke");

            // When reopened from settings, the code keeps its spaces and both entries are
            // read-only.
            string shown = phone.Do("row " + Single);
            Assert.Contains("ENTRY entryWacc = \"AB12C D34EF 56GH7 8JK90\" (read-only)", shown);
            Assert.Contains("ENTRY entryDesc = \"Moj predmet\" (read-only)", shown);
            Assert.Contains("SHEET Jeste li sigurni da želite isključiti sudski predmet iz pregleda na ovom uređaju?", phone.Do("tap bttnDeactivate"));
            Assert.Contains("ENTRY entryWacc", phone.Do("back"));   // a dismissed sheet keeps the case
            phone.Do("tap bttnDeactivate");
            Assert.DoesNotContain(Single, phone.Do("answer Isključi"));
            court.Expect("PUSH delete token=phone-push-token case=6001/1 1");   // its notices are switched off first
        }

        [Fact]
        public void SingleCaseEntryErrors()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            phone.Do("tap cmdPostavke");
            // The test triggers these failures in turn: empty number, empty code, a ten-character
            // code, a well-formed code the court does not know, then a number already held through
            // the account. After each one it answers OK and retypes only the field it changes.
            Assert.Contains("Unesite broj predmeta.", AddSingle(phone, "", SingleCode));
            phone.Do("answer OK");
            phone.Do("type entryCcn " + Single);
            phone.Do("type entryWacc ");
            Assert.Contains("Unesite pristupni kod.", phone.Do("tap bttnAdd"));
            phone.Do("answer OK");
            phone.Do("type entryWacc AB12CD34EF");
            Assert.Contains("Neispravan pristupni kod (JPK)!", phone.Do("tap bttnAdd"));
            phone.Do("answer OK");
            phone.Do("type entryWacc ZX98CV76BN54ML32KJ10");
            Assert.Contains("Neispravan pristupni kod (JPK) ili broj predmeta!", phone.Do("tap bttnAdd"));
            phone.Do("answer OK");
            phone.Do("type entryCcn " + Sarajevo);
            phone.Do("type entryWacc K7M2Q9X4B8N3T6W1R5J0");
            Assert.Contains("Sudski predmet s tim brojem se već nalazi u vašem popisu.", phone.Do("tap bttnAdd"));
        }

        [Fact]
        public void UpdateAllDownloadsEveryCaseThenTheFilterOnlyTheChangedOnes()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            // The first run downloads all three account cases, and the menu's progress text then
            // reads 3 / 3.
            string list = phone.Do("tap AŽURIRAJ SVE");
            Assert.Contains("(pageCasesList)", list);
            court.Expect("Cases: 3/3 # Status: [ RE4: 1,  UF: 2, ]");
            Assert.Contains("Obrada predmeta 3 / 3", phone.Do("back"));

            // Mostar's changed stamp is set five minutes ahead in yyMMddHHmmss form, so 14:30
            // becomes 14:35, and its first defendant is renamed. The next update must then count
            // one case under UC.
            EditData(court, data =>
            {
                var changed = Case(data, Mostar);
                changed["changed"] = DateTime.Now.AddMinutes(5).ToString("yyMMddHHmmss");
                changed["json"]["stranke"][0][1]["v"] = "Novi tuženi d.o.o.";
            });
            list = phone.Do("tap AŽURIRAJ SVE");
            court.Expect("Status: [ RE4: 1,  UC: 1, ]");
            // The changed case comes first in the list with the red more icon, and a search keeps
            // the icon.
            Assert.Contains("LIST listView\n  - " + Mostar + " | {iconMoreRed.png}", list);
            phone.Do("type entrySearch 023456");
            Assert.Contains("  - " + Mostar + " | {iconMoreRed.png}", phone.Do("tap Traži"));

            // On the case page the renamed defendant is shown with a background colour.
            string casePage = phone.Do("row " + Mostar);
            Assert.Contains("Tuženi: Novi tuženi d.o.o. | (bg #FFF0E68C)", casePage);
            Assert.Contains("Sudija: Dragan Kovač\n", casePage);
        }

        [Fact]
        public void FailedAccountCheckEndsTheUpdateAndFailedDownloadsAreListed()
        {
            // With the court disposed, the account check fails. After OK the menu shows no further
            // alert and the update button stays enabled with its count.
            var court = new Court();
            using (var phone = WithAccount(court))
            {
                court.Dispose();
                Assert.Contains("ALERT Ažuriranje predmeta: Greška u internet komunikaciji", phone.Do("tap AŽURIRAJ SVE"));
                string menu = phone.Do("answer OK");
                Assert.DoesNotContain("ALERT", menu);
                Assert.Contains("[AŽURIRAJ SVE PREDMETE (3)]", menu);
                Assert.DoesNotContain("(3)] (disabled)", menu);
            }

            // A second court serves WithSingle and is then disposed. The case download fails, its
            // number appears among the failed cases, and OK leads to the list page.
            var second = new Court();
            using var single = WithSingle(second);
            second.Dispose();
            string failed = single.Do("tap AŽURIRAJ SVE");
            Assert.Contains("Ažuriranje neuspješno za predmet(e):", failed);
            Assert.Contains(Single, failed);
            Assert.Contains("(pageCasesList)", single.Do("answer OK"));
        }

        [Fact]
        public void SearchNarrowsExcludesAndRestoresTheList()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            phone.Do("tap AŽURIRAJ SVE");
            // Terms of three or more characters narrow the list. A leading minus excludes rows
            // containing the term, and with several terms a row must match all of them.
            phone.Do("type entrySearch sarajevu");
            string found = phone.Do("tap Traži");
            Assert.Contains("[Ažuriraj 1 predmet(a)]", found);
            Assert.DoesNotContain(Mostar, found);

            phone.Do("type entrySearch sud -023456");
            found = phone.Do("tap Traži");
            Assert.Contains(Sarajevo, found);
            Assert.DoesNotContain(Mostar, found);

            phone.Do("type entrySearch sud sarajevu");
            found = phone.Do("tap Traži");
            Assert.Contains(Sarajevo, found);
            Assert.DoesNotContain(Mostar, found);

            phone.Do("type entrySearch -sarajevu");
            found = phone.Do("tap Traži");
            Assert.DoesNotContain(Sarajevo, found);
            Assert.Contains(Mostar, found);

            // A two-character term raises an alert. Clearing the field brings back the full list,
            // archived case included.
            phone.Do("type entrySearch sa");
            Assert.Contains("ALERT Pretraga predmeta: Pojmovi za pretragu moraju sadržavati najmanje tri karaktera", phone.Do("tap Traži"));
            phone.Do("answer OK");
            string all = phone.Do("type entrySearch ");
            Assert.Contains(Mostar, all);
            Assert.Contains(Archived, all);
        }

        [Fact]
        public void CasePageShowsItsSectionsAndPullingRefreshesIt()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            phone.Do("tap AŽURIRAJ SVE");
            // Every section heading appears, and opening the page shows a hint to pull down to
            // refresh.
            string casePage = phone.Do("row " + Sarajevo);
            foreach (var section in new[] { "OSNOVNI PODACI", "STRANKE", "RADNJE", "DOKUMENTI", "STATUSI", "PRAVNI OSNOVI", "MJERE" })
                Assert.Contains("  # " + section, casePage);
            Assert.Contains("ALERT Ažuriranje podataka: Za ažuriranje podataka prevucite prema dolje", casePage);
            Assert.Contains("Postupak: u toku", casePage);
            Assert.Contains("{iconDocumentOsnovi.png} | Zakon o parničnom postupku", casePage);
            phone.Do("answer OK");
            // After the wait, a refresh must show today's date as the last update and a green
            // background.
            phone.Do("wait 1100");
            Assert.Contains("Zadnje ažuriranje: / " + DateTime.Now.ToString("dd.MM.yyyy."), phone.Do("refresh"));
            Assert.Contains("(bg #FF90EE90)", phone.Screen);
        }

        [Fact]
        public void ArchivedCaseIsAnnouncedAndLeavesTheList()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            phone.Do("tap AŽURIRAJ SVE");
            phone.Do("type entrySearch 034567");
            phone.Do("tap Traži");
            phone.Do("row " + Archived);
            phone.Do("answer OK");
            // Refreshing an archived case raises an alert, and after OK the app returns to the
            // list without that case.
            Assert.Contains("ALERT Ažuriranje podataka: Predmet " + Archived + " je arhiviran i nije raspoloživ za pregled.", phone.Do("refresh"));
            string list = phone.Do("answer OK");
            Assert.Contains("(pageCasesList)", list);
            Assert.DoesNotContain(Archived, list);
            Assert.DoesNotContain(Archived, phone.Do("type entrySearch "));   // nor does it come back with the full list
        }

        [Fact]
        public void ShowAllPagesListPartiesDocumentsAndHearings()
        {
            using var court = new Court();
            using var phone = WithAccount(court);
            phone.Do("tap AŽURIRAJ SVE");
            string casePage = phone.Do("row " + Sarajevo);
            // The case page shows the hearing on 14.03.2030 but not the one on 10.10.2030; that
            // one appears on the show-all hearings page.
            Assert.Contains("Završna riječ (14.03.2030 13:00:00)", casePage);
            Assert.DoesNotContain("Objava presude", casePage);
            phone.Do("answer OK");

            string parties = phone.Do("row PRIKAŽI SVE STRANKE");
            Assert.Contains("=== STRANKE", parties);
            Assert.Contains("  - Tužitelj: Marko Marković", parties);
            phone.Do("back");

            string documents = phone.Do("row PRIKAŽI SVE DOKUMENTE");
            Assert.Contains("=== DOKUMENTI", documents);
            Assert.Contains("Presuda od 12.05.2025 | {iconPrikazi.png}", documents);
            phone.Do("back");

            string hearings = phone.Do("row PRIKAŽI SVE RADNJE");
            Assert.Contains("=== RADNJE", hearings);
            Assert.Contains("  - 10.10.2030 09:00: Objava presude", hearings);
            // Each show-all page must make the court log its own action.
            court.Expect("p_action=show all parties");
            court.Expect("p_action=show all documents");
            court.Expect("p_action=show all events");
        }

        [Fact]
        public void UpcomingHearingsCountTheDaysAndOpenTheirCase()
        {
            using var court = new Court();
            // Before the single case is added, a hearing dated tomorrow is inserted first in its
            // radnje rows, so the case's download includes it.
            EditData(court, data =>
            {
                var rows = Case(data, Single)["json"]["radnje"][0].AsArray();
                rows.Insert(0, new JsonObject { ["p"] = "RADNJA", ["t"] = "Ročište", ["v"] = $"Pretres ({DateTime.Today.AddDays(1):dd.MM.yyyy} 09:00:00) sudnica 7" });
            });
            using var phone = WithSingle(court);
            phone.Do("tap AŽURIRAJ SVE");
            string menu = phone.Do("back");
            // The menu counts four hearings. The list labels tomorrow's hearing SUTRA and drops
            // the bracketed date from its text, so "Pretres (date 09:00:00) sudnica 7" becomes
            // "Pretres  sudnica 7" with two spaces. The hearing on 03.04.2029 gets a ZA countdown.
            Assert.Contains("[PRIKAŽI RADNJE (4)]", menu);

            string hearings = phone.Do("tap PRIKAŽI RADNJE");
            Assert.Contains("Ažurirano: DANAS", hearings);
            Assert.Contains($"  - {DateTime.Today.AddDays(1):dd.MM.yyyy}. 09:00  |  SUTRA | {Single} | Pretres  sudnica 7", hearings);
            Assert.Contains("03.04.2029. 09:00  |  ZA ", hearings);
            // Tapping the SUTRA row opens the page for that case, titled with its number.
            Assert.Contains($"=== {Single}", phone.Do("row SUTRA"));
        }
    }
}

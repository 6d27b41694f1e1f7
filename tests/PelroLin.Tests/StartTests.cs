using Xunit;

namespace PelroLin.Tests
{
    // JOBS 1 and 4: the licence on a new phone, and the second line setting.
    public class StartTests
    {
        [Fact]
        public void LicenceIsAskedOnceThenTheMenuOpens()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            Assert.Contains("(pageEULA)", phone.Screen);

            string menu = phone.Accept();
            Assert.Contains("(pageMain)", menu);
            Assert.Contains("[AŽURIRAJ SVE PREDMETE (0)] (disabled)", menu);
            Assert.Contains("[PRIKAŽI RADNJE (0)] (disabled)", menu);
            Assert.Contains("[POSTAVKE]", menu);

            phone.Restart();
            Assert.Contains("(pageMain)", phone.Screen);
            Assert.DoesNotContain("pageEULA", phone.Screen);
        }

        [Fact]
        public void SecondLineIsStoredAndShownUnderEachCase()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            phone.Do("tap POSTAVKE");
            phone.Do("pick pickCaseList2ndLine BROJ PREDMETA I SUD");
            phone.Restart();
            string settings = phone.Do("tap POSTAVKE");
            Assert.Contains("PICKER pickCaseList2ndLine = \"BROJ PREDMETA I SUD\"", settings);

            phone.Do("row DODAJTE NOVI KORISNIČKI RAČUN");
            phone.Do("type entryUser demo");
            phone.Do("type entryPass demo123");
            phone.Do("tap bttnAdd");
            phone.Do("answer OK");
            phone.Do("back");
            Assert.Contains("  - 65 0 P 012345 21 P | Sud: Općinski sud u Sarajevu", phone.Do("tap AŽURIRAJ SVE"));
            phone.Do("back");
            Assert.Contains("| 65 0 P 012345 21 P | Sud: Općinski sud u Sarajevu | Pripremno ročište", phone.Do("tap PRIKAŽI RADNJE"));
        }
    }
}

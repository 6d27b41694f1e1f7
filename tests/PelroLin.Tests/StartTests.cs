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
        public void SecondLineIsStoredAndSurvivesARestart()
        {
            using var court = new Court();
            using var phone = new Phone(court);
            phone.Accept();
            phone.Do("tap POSTAVKE");
            phone.Do("pick pickCaseList2ndLine BROJ PREDMETA I SUD");
            phone.Restart();
            string settings = phone.Do("tap POSTAVKE");
            Assert.Contains("PICKER pickCaseList2ndLine = \"BROJ PREDMETA I SUD\"", settings);
        }
    }
}

/*
 * Starts a new phone, checks that the licence page comes first, and checks that after accepting it
 * and restarting, the app opens straight on the menu.
 */
using Xunit;

namespace PelroLin.Tests
{
    // JOBS 1: the licence on a new phone.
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
            // No account is linked yet, so both counts are zero and both buttons are disabled.
            Assert.Contains("[AŽURIRAJ SVE PREDMETE (0)] (disabled)", menu);
            Assert.Contains("[PRIKAŽI RADNJE (0)] (disabled)", menu);
            Assert.Contains("[POSTAVKE]", menu);

            // Restart keeps the same Folder, so the accepted licence survives.
            phone.Restart();
            Assert.Contains("(pageMain)", phone.Screen);
            Assert.DoesNotContain("pageEULA", phone.Screen);
        }
    }
}

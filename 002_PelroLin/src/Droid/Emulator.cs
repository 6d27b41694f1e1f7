using Android.OS;

namespace PelroLin.Droid
{
    public class Emulator : IEmulator
    {
        public bool IsEmulator()
        {
            // Always reports a real device; no detection is performed.
            return false;
        }
    }
}

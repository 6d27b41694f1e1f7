/*
 * DependencyService implementation of IEmulator whose check always reports a non-emulator device.
 */
using Android.OS;
using Xamarin.Forms;
using PelroLin.Droid;
[assembly: Dependency(typeof(Emulator))]

namespace PelroLin.Droid
{
    public class Emulator : IEmulator
    {
        public bool IsEmulator()
        {
            return false;
        }
    }
}

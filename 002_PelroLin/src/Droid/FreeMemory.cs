/*
 * DependencyService implementation of IFreeMemory that asks the ActivityManager for available
 * system memory and returns whole mebibytes, e.g. 1,610,612,736 bytes gives 1536.
 */
using Android.App;
using Xamarin.Forms;
using PelroLin.Droid;
[assembly: Dependency(typeof(FreeMemory))]

namespace PelroLin.Droid
{
    public class FreeMemory : IFreeMemory
    {
        public long GetFreeMemory()
        {
            ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo();
            ActivityManager activityManager = (ActivityManager)Xamarin.Forms.Forms.Context.GetSystemService(global::Android.Content.Context.ActivityService);
            activityManager.GetMemoryInfo(mi);
            return mi.AvailMem / 1048576L;
        }
    }
}

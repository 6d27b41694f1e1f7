/*
 * Android implementation of IAppVersion, registered with the Xamarin.Forms DependencyService, that
 * reads the installed package's version name and its numeric version code, as text, from the
 * package manager.
 */
using PelroLin.Persistence;
using Xamarin.Forms;
using PelroLin.Droid;
[assembly: Dependency(typeof(AppVersion))]

namespace PelroLin.Droid
{
    public class AppVersion : IAppVersion
    {


        public string GetVersion()
        {
            var context = Android.App.Application.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }

        public string GetBuild()
        {
            var context = Android.App.Application.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode.ToString();
        }
    }
}

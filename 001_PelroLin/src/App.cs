using Xamarin.Forms;
using Xamarin.Forms.Xaml;

// Without this XamlC skips every page ("XamlCompilationAttribute set to Skip") and the XAML is
// only parsed at run time; compiled, XAML errors show at build time as XFC errors.
[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace PelroLin
{
    /// <summary>
    /// The Forms application: one NavigationPage over the main menu. Pages and the Android head
    /// reach the navigation through the static nav (title, bar colours, navigation stack).
    /// </summary>
    public class App : Application
    {
        public static NavigationPage nav;

        public App()
        {
            nav = new NavigationPage(new pageMain());
            MainPage = nav;
        }
    }
}

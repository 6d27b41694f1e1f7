// Resource ids of the Android head, as the Android build generates them from Resources/ (kept in source
// here, since the head is built without the Android SDK). Each id names a file or entry under Resources/.
namespace PelroLin.Droid
{
    public partial class Resource
    {
        public static class Drawable
        {
            // Resources/drawable/ic_launcher.png
            public const int ic_launcher = 0x7f020000;
        }

        public static class Id
        {
            // @+id/toolbar in Resources/layout/Toolbar.xml
            public const int toolbar = 0x7f050000;
        }

        public static class Layout
        {
            // Resources/layout/Tabbar.xml
            public const int Tabbar = 0x7f030000;
            // Resources/layout/Toolbar.xml
            public const int Toolbar = 0x7f030001;
        }

        public static class Style
        {
            // Resources/values/styles.xml
            public const int MainTheme = 0x7f040000;
            public const int splashscreen = 0x7f040001;
        }
    }
}

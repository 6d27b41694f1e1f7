/*
 * Page renderer that keeps a font name, the creating context and a toolbar field. GetToolbar finds
 * the view with id toolbar in the current activity when that activity is a MainActivity, and
 * returns null otherwise.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using PelroLin;
using PelroLin.Droid.Renders;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace PelroLin.Droid.Renders
{
    public class AppNavPageRenderer : PageRenderer
    {
        private string _sFontName = "Roboto-Black.ttf#Roboto";
        private Context localContext;

        private Android.Support.V7.Widget.Toolbar _toolbar;

        static Android.Support.V7.Widget.Toolbar GetToolbar()
        {
            return (Plugin.CurrentActivity.CrossCurrentActivity.Current?.Activity as MainActivity)
                    ?.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
        }

        /// <summary>
        /// Passes layout straight through to the base PageRenderer.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			base.OnLayout(changed, l, t, r, b);
		}


		public AppNavPageRenderer(Context context) : base(context)
		{
            localContext = context;
        }


    }
}

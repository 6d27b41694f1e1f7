/*
 * Renderer for every NavigationPage that sets the toolbar title font from the Roboto-Condensed.ttf
 * asset. When a toolbar is added as a child view, it subscribes to that toolbar's ChildViewAdded,
 * styles the first TextView that appears and then unsubscribes. Dispose removes the handler in
 * case no TextView ever arrived.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using PelroLin;
using PelroLin.Droid.Renders;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(CustomNavPageRenderer))]
namespace PelroLin.Droid.Renders
{
    public class CustomNavPageRenderer : NavigationRenderer
    {
        private Android.Support.V7.Widget.Toolbar _toolbar;

        public CustomNavPageRenderer(Context context) : base(context)
        {
        }

        public override void OnViewAdded(Android.Views.View child)
        {
            base.OnViewAdded(child);

            // Setting title fonts 
            if (child.GetType() == typeof(Android.Support.V7.Widget.Toolbar))
            {
                // An exact type match is required, so a subclass of Toolbar is not picked up;
                // _toolbar keeps the most recent toolbar added.
                _toolbar = (Android.Support.V7.Widget.Toolbar)child;
                _toolbar.ChildViewAdded += Toolbar_ChildViewAdded;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Only the managed dispose path detaches the handler; removing a handler that is
            // already gone does nothing, so this is harmless after the TextView case ran.
            if (disposing && _toolbar != null)
            {
                _toolbar.ChildViewAdded -= Toolbar_ChildViewAdded;
            }
        }

        private void Toolbar_ChildViewAdded(object sender, ViewGroup.ChildViewAddedEventArgs e)
        {
            // The title is a TextView or one of its subclasses (AppCompatTextView).
            if (e.Child is TextView)
            {
                var tv = (TextView)e.Child;
                var tf = Typeface.CreateFromAsset(Forms.Context.ApplicationContext.Assets, "Roboto-Condensed.ttf");

                tv.Typeface = tf;

                // Unsubscribing after the first TextView leaves later text views with their
                // default font and loads the asset only once per subscription.
                _toolbar.ChildViewAdded -= Toolbar_ChildViewAdded;
            }
        }

    }
}

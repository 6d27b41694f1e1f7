/*
 * Renderer registered for every Xamarin.Forms Entry that restyles the native EditText: suggestions
 * off, a gray hint colour and a background tint in the app blue from cConstants.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Android.Text;
using PelroLin;
using PelroLin.Droid.Renders;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Java.Interop;
using Android.Views;

[assembly: ExportRenderer(typeof(Entry), typeof(CustomEntryRenderer))]
namespace PelroLin.Droid.Renders
{
    public class CustomEntryRenderer : EntryRenderer
    {
        public CustomEntryRenderer(Android.Content.Context context) : base(context)
        {

        }
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
          

            // Control is null while no native view exists, and styling is skipped then; it is
            // applied again each time the element changes.
            if (Control != null)
            {

                var gd = new GradientDrawable();

                Android.Graphics.Color xColor = new Android.Graphics.Color(cConstants._nColorAppBlueR, cConstants._nColorAppBlueG, cConstants._nColorAppBlueB);

                var csl = ColorStateList.ValueOf(xColor);

                gd.SetColor(csl);

                // Sets the field's input type to the no-suggestions flag, so the keyboard shows no
                // suggestion strip.
                Control.SetRawInputType(InputTypes.TextFlagNoSuggestions);
                // The same channel value is used for red, green and blue, so the hint is a neutral
                // gray.
                Android.Graphics.Color xColorText = new Android.Graphics.Color(cConstants._nColorAppGrayTxtRGB, cConstants._nColorAppGrayTxtRGB, cConstants._nColorAppGrayTxtRGB);
                Control.SetHintTextColor(ColorStateList.ValueOf(xColorText));
                Control.BackgroundTintList = ColorStateList.ValueOf(xColor);

            }
        }

    }
}

/*
 * Xamarin.Forms effect, exported as Effects.ClearEntryEffect, that puts the platform delete icon
 * at the end of an EditText and a touch listener that empties the text when a touch is lifted over
 * that icon.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PelroLin.Droid.Effects;
using PelroLin;
using Java.Util;
using Android.Appwidget;
[assembly: ResolutionGroupName("Effects")]
[assembly: ExportEffect(typeof(PelroLin.Droid.Effects.ClearEntryEffect), "ClearEntryEffect")]

namespace PelroLin.Droid.Effects
{
    public class ClearEntryEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            ConfigureControl();
        }

        protected override void OnDetached()
        {

        }

        private void ConfigureControl()
        {
            // The cast throws if the effect is attached to a control that is not an EditText.
            var editText = (EditText)Control;
            // The icon takes the end slot, the third argument, which is the right-hand drawable in
            // a left-to-right layout.
            editText.SetCompoundDrawablesRelativeWithIntrinsicBounds(0, 0, Android.Resource.Drawable.IcDelete, 0);
            editText.SetOnTouchListener(new OnDrawableTouchListener());
        }
    }

    public class OnDrawableTouchListener : Java.Lang.Object, Android.Views.View.IOnTouchListener
    {
        public bool OnTouch(Android.Views.View v, MotionEvent e)
        {
            // Only the lift of a touch is handled, so one tap clears the field once; returning
            // true consumes it, while every other touch returns false so normal editing and cursor
            // placement still work.
            if ((v is EditText) && (e.Action == MotionEventActions.Up))
            {
                EditText ed = (EditText)v;

                // Index 2 is the right-hand drawable; the hit area is an icon-wide strip at the
                // field's right edge, in the field's own coordinates.
                if (e.GetX() >= ed.Width - ed.GetCompoundDrawables()[2].Bounds.Width())
                {
                    ed.Text = string.Empty;
                    return true;
                }
            }

            return false;
        }
    }
}

// Stand-in for Mono.Android's Android.Views, Android.Widget, Android.Graphics(.Drawables), Android.Content.Res,
// Android.Text and Android.Support.V7.Widget (Toolbar): plain view objects holding their state, enough for
// the renderers and the clear-entry effect; the phone delivers touches to them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Views
{
    public enum WindowFeatures { ActionBarOverlay = 9 }

    public class Window : Java.Lang.Object
    {
        public List<WindowFeatures> Features { get; } = new List<WindowFeatures>();
        public bool RequestFeature(WindowFeatures featureId) { Features.Add(featureId); return true; }
    }

    public enum MotionEventActions { Down = 0, Up = 1 }

    public class MotionEvent : Java.Lang.Object
    {
        readonly float x;
        public MotionEventActions Action { get; }
        /// <summary>A touch at x, in the touched view's own coordinates.</summary>
        public MotionEvent(MotionEventActions action, float x) { Action = action; this.x = x; }
        public float GetX() => x;
    }

    public class View : Java.Lang.Object
    {
        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public View() { }
        public View(Android.Content.Context context) { }

        public int Id { get; set; }
        public int Left { get; set; }
        /// <summary>
        /// The view starts 1080 wide with no layout, unlike Android, where Left and Right stay 0
        /// until the view is laid out.
        /// </summary>
        public int Right { get; set; } = 1080;
        public int Width => Right - Left;
        public Android.Content.Res.ColorStateList BackgroundTintList { get; set; }
        public IOnTouchListener TouchListener { get; private set; }

        public void SetOnTouchListener(IOnTouchListener l) => TouchListener = l;

        /// <summary>A touch from the phone: the listener sees it first.</summary>
        public bool DispatchTouchEvent(MotionEvent e) => TouchListener?.OnTouch(this, e) ?? false;

        protected virtual void OnLayout(bool changed, int l, int t, int r, int b) { }
    }

    public class ViewGroup : View
    {
        public class ChildViewAddedEventArgs : EventArgs
        {
            public View Child { get; }
            public ChildViewAddedEventArgs(View child) { Child = child; }
        }

        readonly List<View> children = new List<View>();

        public ViewGroup() { }
        public ViewGroup(Android.Content.Context context) : base(context) { }

        public event EventHandler<ChildViewAddedEventArgs> ChildViewAdded;

        public void AddView(View child)
        {
            children.Add(child);
            OnViewAdded(child);
            ChildViewAdded?.Invoke(this, new ChildViewAddedEventArgs(child));
        }

        public virtual void OnViewAdded(View child) { }

        public T FindViewById<T>(int id) where T : View
        {
            foreach (var c in children)
            {
                if (c.Id == id && c is T found)
                    return found;
                var inner = (c as ViewGroup)?.FindViewById<T>(id);
                if (inner != null)
                    return inner;
            }
            return null;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        string text = "";
        readonly Android.Graphics.Drawables.Drawable[] compound = new Android.Graphics.Drawables.Drawable[4];

        public TextView(Android.Content.Context context) : base(context) { }

        public event EventHandler TextChanged;

        public string Text
        {
            get => text;
            set
            {
                value = value ?? "";
                if (value == text)
                    return;
                text = value;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Android.Graphics.Typeface Typeface { get; set; }
        public Android.Text.InputTypes InputType { get; private set; }
        public Android.Content.Res.ColorStateList HintTextColors { get; private set; }

        public void SetRawInputType(Android.Text.InputTypes type) => InputType = type;
        public void SetHintTextColor(Android.Content.Res.ColorStateList colors) => HintTextColors = colors;

        public void SetCompoundDrawablesRelativeWithIntrinsicBounds(int start, int top, int end, int bottom)
        {
            var ids = new[] { start, top, end, bottom };
            for (int i = 0; i < 4; i++)
                compound[i] = ids[i] == 0 ? null : new Android.Graphics.Drawables.Drawable(ids[i]);
        }

        public Android.Graphics.Drawables.Drawable[] GetCompoundDrawables() => compound.ToArray();
    }

    public class EditText : TextView
    {
        public EditText(Android.Content.Context context) : base(context) { }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Android.Content.Context context) : base(context) { }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public int R { get; }
        public int G { get; }
        public int B { get; }
        public Color(int r, int g, int b) { R = r; G = g; B = b; }
    }

    public class Typeface : Java.Lang.Object
    {
        public string Asset { get; }
        Typeface(string asset) { Asset = asset; }
        /// <summary>
        /// No asset is read, so a missing path never fails here, unlike Android, which throws when
        /// the font asset is not found.
        /// </summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path) => new Typeface(path);
    }

    public struct Rect
    {
        public int Left, Top, Right, Bottom;
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Width() => Right - Left;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public int ResourceId { get; }
        public Drawable() { }
        /// <summary>A resource drawable with its intrinsic 48x48 bounds.</summary>
        public Drawable(int resourceId) { ResourceId = resourceId; Bounds = new Android.Graphics.Rect(0, 0, 48, 48); }
        public Android.Graphics.Rect Bounds { get; set; }
    }

    public class GradientDrawable : Drawable
    {
        public Android.Content.Res.ColorStateList Color { get; private set; }
        public void SetColor(Android.Content.Res.ColorStateList colorStateList) => Color = colorStateList;
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
        public Android.Graphics.Color DefaultColor { get; }
        ColorStateList(Android.Graphics.Color color) { DefaultColor = color; }
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
    }

    public class AssetManager : Java.Lang.Object { }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { TextFlagNoSuggestions = 524288 }
}

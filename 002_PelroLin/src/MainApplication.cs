/*
 * Sets up the Android application object. It registers itself for activity lifecycle callbacks so
 * CrossCurrentActivity points at the most recently created, started or resumed activity. It also
 * initializes the Firebase push notification plugin once for the process, before any activity
 * runs, with the same channel settings and Initialize call as MainActivity.OnCreate.
 */
using Android.App;
using Android.Runtime;
using Plugin.CurrentActivity;
using System;
using Android.Util;

namespace PelroLin
{
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// Xamarin.Android uses this constructor when it creates the managed object for the Java
        /// application instance.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership transer)
          : base(handle, transer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            RegisterActivityLifecycleCallbacks(this);
            // The default channel id and name are needed on Android 8.0 and later and must be set
            // before Initialize.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                Plugin.FirebasePushNotification.FirebasePushNotificationManager.DefaultNotificationChannelId = "FirebasePushNotificationChannel";
                Plugin.FirebasePushNotification.FirebasePushNotificationManager.DefaultNotificationChannelName = "General";
            }
            Plugin.FirebasePushNotification.FirebasePushNotificationManager.Initialize(this, false, true, true);
            var token = Plugin.FirebasePushNotification.CrossFirebasePushNotification.Current.Token;

            Plugin.FirebasePushNotification.CrossFirebasePushNotification.Current.OnNotificationReceived += (s, p) =>
            {
                System.Diagnostics.Debug.WriteLine("FirebasePushNotificationReceived");


            };
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            // Removes the registration made in OnCreate.
            UnregisterActivityLifecycleCallbacks(this);
        }

        /// <summary>
        /// The created, started and resumed callbacks each set the current activity; the other
        /// callbacks are empty.
        /// </summary>
        public void OnActivityCreated(Android.App.Activity activity, Android.OS.Bundle savedInstanceState)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Android.App.Activity activity)
        {
        }

        public void OnActivityPaused(Android.App.Activity activity)
        {
        }

        public void OnActivityResumed(Android.App.Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Android.App.Activity activity, Android.OS.Bundle outState)
        {
        }

        public void OnActivityStarted(Android.App.Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Android.App.Activity activity)
        {
        }
    }
}

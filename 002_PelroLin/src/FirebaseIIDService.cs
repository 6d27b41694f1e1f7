/*
 * Handles Firebase instance id token refreshes. When a token is already stored under PushToken and
 * the new one differs, both go to cUtils.pushUpdateToken; otherwise the new token is saved as
 * PushToken.
 */
using System;
using Android.App;
using Android.Util;
using Firebase.Iid;
using Xamarin.Forms;

namespace PelroLin
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class FirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "MyFirebaseIIDService";
        public override void OnTokenRefresh()
        {
            base.OnTokenRefresh();
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            Log.Debug(TAG, "Refreshed token received");
            if(!string.IsNullOrEmpty(refreshedToken) && Xamarin.Forms.Application.Current.Properties.ContainsKey("PushToken"))
            {
                try
                {
                    var oldToken = Xamarin.Forms.Application.Current.Properties["PushToken"].ToString();
                    // The stored PushToken is not changed in this branch, and any exception from
                    // the update is caught without further action.
                    if (!refreshedToken.Equals(oldToken))
                    {
                        cUtils _Utils = new cUtils();
                        _Utils.pushUpdateToken(oldToken, refreshedToken);
                    }
                }
                catch(Exception)
                {

                }
            }
            else
            {
                // Reached when the new token is empty or no token is stored yet; the value is kept
                // across restarts, and the save is not awaited.
                Xamarin.Forms.Application.Current.Properties["PushToken"] = refreshedToken;
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }

        }
    }
}

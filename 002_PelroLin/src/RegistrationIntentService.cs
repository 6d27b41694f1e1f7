/*
 * Background service that fetches a GCM registration token through InstanceID and passes it to
 * SendRegistrationToAppServer and then Subscribe. If any step fails, it logs a message and
 * returns.
 */
using System;
using Android.App;
using Android.Content;
using Android.Util;
using Android.OS;
using Android.Gms.Common;

using Android.Gms.Iid;

namespace PelroLin
{
    [Service(Exported = false)]
    class RegistrationIntentService : IntentService
    {
        /// <summary>
        /// Static, so token requests are serialized across all instances of the service in the
        /// process.
        /// </summary>
        static object locker = new object();


        public RegistrationIntentService() : base("RegistrationIntentService") { }

        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                Log.Info("RegistrationIntentService", "Calling InstanceID.GetToken");
                // Holding the lock over fetch, send and subscribe stops one registration from
                // interleaving with another.
                lock (locker)
                {
                    var instanceID = InstanceID.GetInstance(this);
                    var token = instanceID.GetToken("YOUR_SENDER_ID", "GCM", null);

                    Log.Info("RegistrationIntentService", "GCM Registration Token received");
                    SendRegistrationToAppServer(token);
                    Subscribe(token);
                }
            }
            catch (Exception e)
            {
                // A failure in any step, including send or subscribe, ends the handling with only
                // a debug message.
                Log.Debug("RegistrationIntentService", "Failed to get a registration token");
                return;
            }
        }


        void SendRegistrationToAppServer(string token)
        {
            // Add custom implementation, as needed.
        }

        void Subscribe(string token)
        {
        }
    }
}

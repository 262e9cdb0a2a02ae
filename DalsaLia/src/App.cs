/*
 * Builds the Forms application, marking this launch in VersionTracking first, and republishes
 * app-link URIs through EventManager.
 */
using Common.Events;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalsaLia
{
    public class App : Application
    {
        #region Constructor(s)

        public App()
        {
            // Tracked before MainPage is built, which reads IsFirstLaunchEver.
            VersionTracking.Track();
            MainPage = new MainPage();
        }

        #endregion

        #region Protected method(s)

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            // The URI is passed on unparsed to subscribers of AppLinkRequestReceived.
            EventManager.Send(Events.AppLinkRequestReceived, uri);
        }

        #endregion
    }
}

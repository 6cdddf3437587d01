/*
 * Adapts App Center Analytics to the endpoint interface as a singleton. The first GetInstance call
 * builds an App Center secret string from the configured per-platform secrets and starts App
 * Center with Analytics and Crashes. Later calls return the same object without starting App
 * Center again. Page views are sent as plain "screen_view" events.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace ValroVan
{
	public class AppCenterAnalytics : IAnalyticsEndpoint
	{
		private static AppCenterAnalytics Instance;

		public static AppCenterAnalytics GetInstance ()
		{
			if (Instance == null) {
				Instance = new AppCenterAnalytics ();

				// Each non-empty secret adds a "platform=secret;" pair, e.g. only Android "A" and
				// Windows "W" set gives "android=A;uwp=W;".
				string keys = "";
				if (!String.IsNullOrEmpty (App.Config.Analytics.AppCenter.Secrets.IOS)) {
					keys += "ios=" + App.Config.Analytics.AppCenter.Secrets.IOS + ";";
				}
				if (!String.IsNullOrEmpty (App.Config.Analytics.AppCenter.Secrets.Android)) {
					keys += "android=" + App.Config.Analytics.AppCenter.Secrets.Android + ";";
				}
				if (!String.IsNullOrEmpty (App.Config.Analytics.AppCenter.Secrets.MacOS)) {
					keys += "macos=" + App.Config.Analytics.AppCenter.Secrets.MacOS + ";";
				}
				if (!String.IsNullOrEmpty (App.Config.Analytics.AppCenter.Secrets.Windows)) {
					keys += "uwp=" + App.Config.Analytics.AppCenter.Secrets.Windows + ";";
				}

				// With no secret configured, App Center is not started, but the instance is still
				// returned and so is still added as an endpoint.
				if (!String.IsNullOrEmpty (keys)) {
					AppCenter.Start (keys, typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Crashes));
				}
			}

			return Instance;
		}

		private AppCenterAnalytics ()
		{
		}

		public void TrackEvent (string eventId, IDictionary<string, string> parameters)
		{
			Microsoft.AppCenter.Analytics.Analytics.TrackEvent (eventId, parameters);
		}

		public void TrackPage (string pageClass, string pageName)
		{
			// Page views become a "screen_view" event with "screen_class" and "screen_name"
			// parameters.
			TrackEvent ("screen_view", new Dictionary<string, string> {
					{ "screen_class", pageClass },
					{ "screen_name", pageName },
				});
		}
	}
}

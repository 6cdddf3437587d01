/*
 * Adapts Firebase Analytics on Android to the endpoint interface. GetInstance returns null while
 * Firebase is disabled in config, so no endpoint is added for it. Before logging an event, the
 * current login user and profile tag are pushed to Firebase if they changed since the last event.
 * Parameters are then copied into an Android Bundle.
 */
using System.Collections.Generic;
using Android.OS;
using Firebase.Analytics;
using Plugin.CurrentActivity;

namespace ValroVan
{
	public class FirebaseAnalytics : IAnalyticsEndpoint
	{
		private static FirebaseAnalytics Instance;
		/// <summary>
		/// Last user id and tag sent to Firebase; both start null.
		/// </summary>
		private string lastUserId;
		private string lastUserTag;

		public static FirebaseAnalytics GetInstance ()
		{
			// The config is read on every call while no instance exists, so enabling it later
			// creates the instance on the next call.
			if (Instance == null && App.Config.Analytics.Firebase.Enabled) {
				Instance = new FirebaseAnalytics ();
			}

			return Instance;
		}

		private FirebaseAnalytics ()
		{
		}

		public void TrackEvent (string eventId, IDictionary<string, string> parameters)
		{
			var analytics = Firebase.Analytics.FirebaseAnalytics.GetInstance (CrossCurrentActivity.Current.AppContext);
			var currentUser = LoginManager.CurrentUser;
			var currentUserTag = LoginManager.CurrentUserProfile?.Tag;
			// Firebase is updated only on a change; while no user is logged in and both values
			// stay null, no call is made.
			if (currentUser != lastUserId || currentUserTag != lastUserTag) {
				lastUserId = currentUser;
				lastUserTag = currentUserTag;

				analytics.SetUserId (currentUser);
				analytics.SetUserProperty ("usertag", currentUserTag);
			}

			// Analytics passes an empty dictionary when it gets none, so both cases log with a
			// null bundle.
			if (parameters == null || parameters.Count == 0) {
				analytics.LogEvent (eventId, null);
				return;
			}

			var bundle = new Bundle ();
			foreach (var param in parameters) {
				bundle.PutString (param.Key, param.Value);
			}

			analytics.LogEvent (eventId, bundle);
		}

		public void TrackPage (string pageClass, string pageName)
		{
			TrackEvent ("screen_view", new Dictionary<string, string> {
				{ "screen_class", pageClass },
				{ "screen_name", pageName },
			});
		}
	}
}

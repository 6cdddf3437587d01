/*
 * Forwards analytics calls to a process-wide list of endpoints, built on first access to Current
 * from whichever of the App Center and Firebase instances come back non-null. Events and page
 * views go to each endpoint in list order. Errors bypass the endpoints and go straight to App
 * Center Crashes.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;

namespace ValroVan
{
	public class Analytics
	{
		private static Analytics _current;
		public static Analytics Current {
			get {
				// Created on first read; every later read returns the same instance and endpoint
				// list.
				return _current ?? (_current = new Analytics ());
			}
		}

		private List<IAnalyticsEndpoint> Endpoints = new List<IAnalyticsEndpoint> ();

		private Analytics ()
		{
			var appCenter = AppCenterAnalytics.GetInstance ();
			if (appCenter != null) {
				AddEndpoint (appCenter);
			}

			var firebase = FirebaseAnalytics.GetInstance ();
			if (firebase != null) {
				AddEndpoint (firebase);
			}
		}

		public void AddEndpoint (IAnalyticsEndpoint endpoint)
		{
			if (endpoint != null) {
				Endpoints.Add (endpoint);
			}
		}

		public void TrackEvent (string eventId, IDictionary<string, string> parameters = null)
		{
			if (parameters == null) {
				parameters = new Dictionary<string, string> ();
			}

			// If an endpoint throws, the endpoints after it get nothing for this event.
			try {
				foreach (var endpoint in Endpoints) {
					endpoint.TrackEvent (eventId, parameters);
				}
			} catch (Exception ex) {
				// The event id is written into the caller's dictionary (or the fresh empty one)
				// before it goes to the crash report.
				parameters.Add ("_TrackedEventId", eventId);
				TrackError (ex, parameters);
			}
		}

		public void TrackPage (string pageClass, string pageName)
		{
			foreach (var endpoint in Endpoints) {
				// Endpoints get the class joined to the name, e.g. pageClass "Shelf" and pageName
				// "Home" become "Shelf/Home".
				endpoint.TrackPage (pageClass, pageClass + "/" + pageName);
			}
		}

		public void TrackError (Exception ex, IDictionary<string, string> parameters = null)
		{
			Crashes.TrackError (ex, parameters);
		}
	}
}

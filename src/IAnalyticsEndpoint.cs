/*
 * Contract for sending analytics events with string parameters and for reporting page views.
 */
using System.Collections.Generic;

namespace ValroVan
{
	public interface IAnalyticsEndpoint
	{
		void TrackEvent(string eventId, IDictionary<string, string> parameters);
		void TrackPage(string pageClass, string pageName);
	}
}

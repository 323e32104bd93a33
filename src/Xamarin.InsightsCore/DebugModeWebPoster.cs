/*
 * Web poster that sends nothing: every post method returns without acting. TestPing returns a new
 * header dictionary, empty by default. The public flags add an empty X-Pong or
 * X-Request-DeviceInfo header, so a ping can look answered or can ask for device info.
 */
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	internal class DebugModeWebPoster : IWebPoster
	{
		public bool ShouldReturnPingTrue;
		public bool ShouldReturnNewDeviceInfoRequest;

		public DebugModeWebPoster ()
		{
			ShouldReturnPingTrue = false;
			ShouldReturnNewDeviceInfoRequest = false;
		}

		public void WebPostBlob (string host, string apikey, Xamarin.InsightsCore.ApiBlob blob)
		{}

		public void WebPostString (string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.None)
		{}

		public IDictionary<string,string> TestPing (string host)
		{
			var headers = new Dictionary<string, string> ();

			if (ShouldReturnPingTrue)
				headers ["X-Pong"] = "";
			if (ShouldReturnNewDeviceInfoRequest)
				headers ["X-Request-DeviceInfo"] = "";

			return headers;
		}

		public void WebPostStringWithCallback (string endpoint, string message, WebPostBlobWithCallbackCallback callback)
		{
		}
	}
}

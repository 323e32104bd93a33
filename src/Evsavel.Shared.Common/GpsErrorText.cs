/*
 * Fixed title, message and button label for the prompt shown when location access is turned off
 * for the app.
 */
namespace Evsavel.Shared.Common
{
    public static class GpsErrorText
    {
        public static string Title = "Location not available";
        public static string Message = "Location services is currently disabled for this app. Please enable Location Services in your device : Settings > Privacy > Location Services, and turn \"On\" this app";
        public static string ButtonLabel = "Retry";
    }
}

/*
 * Fixed title, message and button label for the prompt shown when no network connection is
 * available.
 */
namespace Evsavel.Shared.Common
{
	public static class NetworkErrorText
	{
		public static string Title = "Error";
		public static string Message = "No network connection. Please check your mobile network settings and try again";
		public static string ButtonLabel = "Try again";
	}
}

// Stand-in for the crash-report SDK's Xamarin.Insights class: Report(Exception) alone,
// which writes the report to standard error instead of sending it.
using System;

namespace Xamarin
{
    public static class Insights
    {
        public static void Report(Exception exception)
        {
            Console.Error.WriteLine("Insights report: {0}: {1}", exception.GetType().FullName, exception.Message);
            Console.Error.WriteLine(exception.StackTrace);
        }
    }
}

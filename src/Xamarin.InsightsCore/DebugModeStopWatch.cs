/*
 * A stopwatch whose methods do nothing and whose elapsed time is always zero.
 */
namespace Xamarin.InsightsCore
{
	internal class DebugModeStopWatch : IStopwatch
	{
		public void Start ()
		{
		}

		public void Stop ()
		{
		}

		public void Restart ()
		{
		}

		public long ElapsedMilliseconds
		{
			get { return 0; }
		}
	}
}

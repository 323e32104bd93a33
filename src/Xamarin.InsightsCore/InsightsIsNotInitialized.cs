/*
 * Exception thrown by Core's checks when a call arrives before initialization.
 */
using System;

namespace Xamarin.InsightsCore
{
	internal class InsightsIsNotInitialized : Exception
	{
	}
}

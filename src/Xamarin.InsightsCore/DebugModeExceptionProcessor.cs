/*
 * Minimal exception processor: stack traces come straight from the exception, extra data is always
 * null and the log list is always empty.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
	internal class DebugModeExceptionProcessor : IExceptionProcessor
	{
		public string GetStackTrace (Exception exception)
		{
			return exception.StackTrace;
		}

		public IDictionary GatherExtraDataForException (Exception exception)
		{
			return null;
		}

		public IEnumerable<Log> GatherLogs ()
		{
			return new List<Log> ();
		}
	}
}

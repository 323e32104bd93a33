/*
 * Exception with a message, thrown when initialization gets an empty or whitespace API key.
 */
using System;

namespace Xamarin.InsightsCore
{
	internal class InvalidInitialization : Exception
	{
		public InvalidInitialization(string message) : base (message)
		{
		}
	}
}

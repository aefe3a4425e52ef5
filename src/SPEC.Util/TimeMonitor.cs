/*
 * Gives Stopwatch timestamps for timing work, and the local time behind VirtualClock.
 */
using System;
using System.Diagnostics;

namespace SPEC.Util
{
	/// <summary>Elapsed-time measures for the log.</summary>
	public static class TimeMonitor
	{
		public static long Ticks
		{
			get { return Stopwatch.GetTimestamp(); }
		}

		public static long ToMilliseconds(long ticks)
		{
			// Multiplying first keeps precision; 25,000 ticks at 10,000,000 per second give 2 ms,
			// the fraction dropped.
			return ticks * 1000 / Stopwatch.Frequency;
		}
	}

	/// <summary>The program's clock.</summary>
	public static class VirtualClock
	{
		public static DateTime Now
		{
			get { return DateTime.Now; }
		}
	}
}

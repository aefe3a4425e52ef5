/*
 * Writes timestamped lines to standard error at two levels, each with its own switch: debug lines
 * appear only once DebugEnabled is set, and errors until ErrorEnabled is cleared.
 */
using System;

namespace SPEC.Util.Log
{
	/// <summary>The program's log, written to standard error.</summary>
	public static class Logger
	{
		public static bool DebugEnabled { get; set; }
		public static bool ErrorEnabled { get; set; } = true;

		public static void Debug(string format, params object[] args)
		{
			// string.Format runs only when the level is on, so a bad format string throws only
			// then.
			if (DebugEnabled)
				Write("DEBUG", string.Format(format, args));
		}

		public static void Error(Exception ex)
		{
			if (ErrorEnabled)
				Write("ERROR", ex.ToString());
		}

		public static void Error(string message, Exception ex)
		{
			if (ErrorEnabled)
				Write("ERROR", message + ": " + ex);
		}

		public static void Error(string format, params object[] args)
		{
			if (ErrorEnabled)
				Write("ERROR", string.Format(format, args));
		}

		private static void Write(string level, string text)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
		}
	}
}

using System;

namespace Xamarin.MacDev {
	/// <summary>
	/// Writes the library's warnings to standard error.
	/// </summary>
	public static class LoggingService {
		public static void LogWarning (string format, params object[] args)
		{
			Console.Error.WriteLine ("WARNING: " + string.Format (format, args));
		}
	}
}

using System;
using System.IO;

namespace Intuit.Tax.ProfileSupport.Util
{
	/// <summary>
	///   The internal trace file: every message is appended as one line, with the date and time in
	///   front, to ProfileSupport.log in the temp folder.
	/// </summary>
	public static class LogUtils
	{
		public static void WriteLog(string message)
		{
			File.AppendAllText(Path.Combine(Path.GetTempPath(), "ProfileSupport.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
		}
	}
}

using System;
using System.IO;
using Calvarex.Common.Utilities;

namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// The service's logger: appends each line to PROJECT.log in the project root (the project is
	/// named by Logger.SetSpecialProject), and to the console when there is one.
	/// </summary>
	public class FileLogger : ILogger
	{
		private readonly object mLock = new object();
		private string mPath;

		public void Write(Logger.Level level, string message)
		{
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} {2}", DateTime.UtcNow, level, message);
			lock (mLock)
			{
				if (mPath != null)
				{
					File.AppendAllText(mPath, line + Environment.NewLine);
				}
				Console.WriteLine(line);
			}
		}

		public void SetSpecialProject(string project, bool addUniqueSuffix, bool suppressLoggingToFile)
		{
			string name = addUniqueSuffix ? project + "." + System.Diagnostics.Process.GetCurrentProcess().Id : project;
			lock (mLock)
			{
				mPath = suppressLoggingToFile ? null : Path.Combine(Calvarex.ObdeNo.Common.CalvarexApplication.ProjectRoot, name + ".log");
			}
		}

		public void Close(bool rename)
		{
		}
	}
}

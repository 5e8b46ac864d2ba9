/*
 * Carries a keyed progress report for one file, as a count against a maximum.
 */
namespace Calvarex.ObdeNo.Common
{
	public class ProgressData
		{
		public string key;
		public string filename;
		public int progress;
		public int max;
		public ProgressData(string key, string filename, int progress, int max)
		{
			this.key = key;
			this.filename = filename;
			this.progress = progress;
			this.max = max;
		}
	}
}

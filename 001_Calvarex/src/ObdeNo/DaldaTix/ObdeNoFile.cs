namespace Calvarex.ObdeNo.DaldaTix
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// A named block of bytes: either a downloaded log or a firmware or config file queued for
	/// upload.
	/// </summary>
	public class ObdeNoFile
	{
		public enum FileType
		{
			Log,
			Firmware,
			Config
		}


		public string Filename
		{
			get { return mFilename; }
			
		}
		private String mFilename;

		public FileType Type
		{
			get { return mType; }
		}
		private FileType mType;

		public byte[] Bytes
		{
			get { return mBytes; }
		}
		private byte[] mBytes;

		public ObdeNoFile(string name, byte[] bytes, FileType type)
		{
			mFilename = name;
			mType = type;
			mBytes = bytes;
		}

		public static int Compare(ObdeNoFile file1, ObdeNoFile file2)
		{
			return ObdeNoFile.Compare(file1.Filename, file2.Filename);
		}

		public static int Compare(Calvarex.ObdeNo.Common.IONFile file1, Calvarex.ObdeNo.Common.IONFile file2)
		{
			return ObdeNoFile.Compare(file1.filename, file2.filename);
		}
		public static bool ValidFilename(string filename)
		{
			// The pattern is not anchored, so a name containing a matching run of characters is
			// accepted.
			Regex reg = new Regex(@"([0-9]{4})([a-fA-F0-9]{4})\.(L00|([0-9a-fA-F]{3}))");
			return reg.IsMatch(filename);
		}
		/// <summary>
		/// Expects the layout checked by ValidFilename: four characters, four hex digits, a dot,
		/// then three characters. Shorter names throw from Substring, and non-hex characters throw
		/// from Convert. Names are ordered by the first four characters as text, then by the hex
		/// number, then by the extension. For example 12340010.00A sorts before 12340010.00B, since
		/// 0x00A is 10 and 0x00B is 11.
		/// </summary>
		public static int Compare(string filename1, string filename2)
		{
			String bIP1 = filename1.Substring(0, 4);
			String bIP2 = filename2.Substring(0, 4);

			int boot1 = Convert.ToInt32(filename1.Substring(4, 4), 16);
			int boot2 = Convert.ToInt32(filename2.Substring(4, 4), 16);

			//Files aren't from the same IP Address
			if(!bIP1.Equals(bIP2))
			{
				return bIP1.CompareTo(bIP2);
			}

			//Files are from the same IP Address, different boot numbers.
			if(!boot1.Equals(boot2))
			{
				return boot1.CompareTo(boot2);
			}

			// The L00 extension marks a log file; the other extensions are read as hex numbers.
			Boolean isLogFile1 = filename1.Substring(9, 3).StartsWith("L", StringComparison.InvariantCultureIgnoreCase);
			Boolean isLogFile2 = filename2.Substring(9, 3).StartsWith("L", StringComparison.InvariantCultureIgnoreCase);

			//Both files are either data, or image files.  Compare their numbering
			if(!isLogFile1 && !isLogFile2)
			{
				uint file1 = Convert.ToUInt32(filename1.Substring(9, 3), 16);
				uint file2 = Convert.ToUInt32(filename2.Substring(9, 3), 16);
				return file1.CompareTo(file2);
			}

			//filename1 is a log file, filename2 is not.
			//This shouldn't happen in this lifecycle of the app, because we don't allow ErrorLogs/TraceLogs/etc to be interlaved with the rest of the files.
			//It could happen if a user is browsing their file system via the file dialog, and is mixing files from different boots/IONodes.  In such a case, return that 
			//file1 comes after filename2
			else if(isLogFile1 && !isLogFile2)
			{
				return 1;
			}

			//filename1 is not a log file, filename2 is.
			//This shouldn't happen in this lifecycle of the app, because we don't allow ErrorLogs/TraceLogs/etc to be interlaved with the rest of the files.
			//It could happen if a user is browsing their file system via the file dialog, and is mixing files from different boots/IONodes.  In such a case, return that 
			//file1 comes before filename2
			else if(isLogFile2 && !isLogFile1)
			{
				return -1;
			}

			//Both files are log files, compare their boot numbers.
			return boot1.CompareTo(boot2);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using Calvarex.ObdeNo.Common.Loading;

namespace Calvarex.ObdeNo.Common.Loading
{
	/// <summary>
	/// Loads an ION node flight or log file and records firmware, configuration, top GPS speed and
	/// the UTC range of its logs.
	/// </summary>
	public class ObdeNoFile : FDMFile
	{
		/// <summary>
		/// The last parsed log's UTC
		/// </summary>
		public long EndUTC = 0;

		/// <summary>
		/// Firmware's values - these are parsed from the STRT log
		/// </summary>
		public int FWMajor, FWMinor, FWBuild;

		/// <summary>
		/// The Icon project configuration id and revision
		/// </summary>
		public ushort ConfigId, ConfigRevision;

		/// <summary>
		/// Max speed encountered in the ION file
		/// </summary>
		public int MaxSpeed = 0;

		/// <summary>
		/// Logs loaded from the flight file
		/// </summary>
		private List<ION100Log> mLogs;

		/// <summary>
		/// Number of checksum errors that were encountered when loading the file
		/// </summary>
		private int mChecksumErrors;

		/// <summary>
		/// Whether the CRC check failed when loading the file
		/// </summary>
		private bool mCRCError;

		/// <summary>
		/// The node serial of the unit the file came from
		/// </summary>
		private string mSerial;

		/// <summary>
		/// The starting UTC of the file
		/// </summary>
		public long StartUTC = Int64.MaxValue;

		/// <summary>
		/// Constructor for the class
		/// </summary>
		/// <param name="path">The local path of the flight.</param>
		/// <param name="bytes">The bytes of the flight.</param>
		public ObdeNoFile(string path, byte[] bytes)
			: base(path, bytes)
		{
			// Names containing ".flight" are deserialized as flight files; all others are parsed
			// as raw logs.
			if (Path.GetExtension(path).ToLower().Contains(".flight") || path.ToLower().Contains(".flight.tmp"))
			{
				LoadFlightFile(path);
			}
			else 
			{
				LoadLogFile(path);
			}

			ScanForInfo();
		}

		/// <summary>
		/// Helper function that loads contents from a log file into a List of ION100 logs (obtaining by parsing the byte
		/// stream from the RAW file)
		/// </summary>
		/// <param name="path"></param>
		private void LoadLogFile(string path)
		{
			Regex r = new Regex(@"([0-9a-fA-F]{8})\.([0-9a-fA-F]{4})?\.*([Ll0-9A-Fa-f]{3})(\.gz)?");
			var match = r.Match(Path.GetFileName(path));

			IONFinishLog finishLog = null;
			// The serial is "4" followed by the first four hex digits of the name. If the regex
			// does not match, Substring throws.
			mSerial = "4" + match.Groups[1].Value.Substring(0, 4);

			ObdeNoParser parser = new ObdeNoParser();
			mLogs = parser.ParseFile(this.Bytes, Path.GetFileName(path));
			mChecksumErrors = parser.badchecksum;

			foreach (var log in mLogs)
			{
				if (log is IONFinishLog)
					finishLog = log as IONFinishLog;
			}

			if (finishLog != null && finishLog.crcPresent)
			{
				// The CRC covers everything except the trailing 32 bytes of the decompressed data.
				mCRCError = finishLog.crc != Util.getCrc(this.Bytes, Bytes.Length - ObdeNoParser.MESSAGE_SIZE);
			}
		}

		/// <summary>
		/// Helper function that begins to deserialize the contents of a Flight file into a List of ION100 logs
		/// </summary>
		/// <param name="path"></param>
		private void LoadFlightFile(string path)
		{
			var serializer = new ION100LogSerializer();

			try
			{
				mLogs = serializer.Read(path);
			}
			catch (Exception e)
			{
				// A failed read leaves mLogs null, so ScanForInfo and Logs return nothing instead
				// of throwing.
				Logger.ErrorEx("LoadInput(" + path + ")", e);
				mLogs = null;
			}
		}

		//Scan the loaded ION100 logs to find and pull relevant information
		private void ScanForInfo()
		{
			if (this.mLogs == null)
				return;

			foreach (ION100Log log in this.mLogs)
			{
				var startLog = log as IONStartLog;
				if (startLog != null)
				{
					// When several start logs are present, the last one wins.
					this.FWMajor = startLog.major;
					this.FWMinor = startLog.minor;
					this.FWBuild = startLog.firmware;
					this.ConfigId = startLog.configId;
					this.ConfigRevision = startLog.configRev;
				}

				var gpsLog = log as IONGpsLog;
				if (gpsLog != null && gpsLog.speed > this.MaxSpeed)
				{
					this.MaxSpeed = gpsLog.speed;
				}

				if (log.time_tMs > this.EndUTC)
				{
					this.EndUTC = log.time_tMs;
				}
				if (log.time_tMs < this.StartUTC)
				{
					this.StartUTC = log.time_tMs;
				}
			}
		}

		//Returns the List of ION100 logs loaded from the flight file
		public List<ION100Log> Logs
		{
			get { return mLogs; }
		}

		//Returns the number of checksum errors captured when loading the log file
		public int ChecksumErrorCount
		{
			get { return mChecksumErrors; }
		}

		//Returns whether or not the CRC is erroring when loading the flight file
		public bool CRCError
		{
			get { return mCRCError; }
		}

		//Returns the node serial of the flight file
		public string Serial
		{
			get { return mSerial; }
		}

		//Returns true if the file is being loaded is a Gen 2 log file
		public bool FW2File
		{
			// Log extensions that contain an "L" are treated as not being Gen 2.
			get { return !this.ExtensionWithoutGzip.ToLowerInvariant().Contains("l"); }
		}

		//Returns the path of the Node's elevation file
		protected override string ElevationFullPath
		{
			get
			{
				string path = this.ActualFullPath;
				path = path.Substring(0, path.LastIndexOfAny(new char[] { '\\', '/' }));
				// Gen 2 files add their extension to the elevation name so it does not collide
				// with a log of the same base name.
				return Path.Combine(path, this.ShortFilenameNoExtension + (this.FW2File ? ExtensionWithoutGzip : ""));
			}
		}
	}
}

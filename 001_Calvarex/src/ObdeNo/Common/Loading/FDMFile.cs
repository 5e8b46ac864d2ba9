using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Newtonsoft.Json;
using System.IO.Compression;

using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Loading;


namespace Calvarex.ObdeNo.Common.Loading
{
	/// <summary>
	/// Base class for FDM files loaded for parsing
	/// </summary>
	public abstract class FDMFile
	{
		/// <summary>
		/// Base path of the files
		/// </summary>
		public static string BasePath;

		//Strings that store the file extensions for the Elevation files loaded with the flight files
		private const string ELEVATION_JSON_EXTENSION = "teg";
		private const string ELEVATION_BINARY_EXTENSION = "teb";

		//Path of the loaded file
		private string mPath;
		
		/// <summary>
		/// Date the file was last modified.
		/// </summary>
		public DateTime ModifiedUTC;

		//CRC of the loaded file
		private int mCRC;

		//Byte representation of the loaded file
		private byte[] mBytes;

		/// <summary>
		/// List of elevations that were parsed from the loaded flight file
		/// </summary>
		public List<ElevationCoord> Elevations { get; set; }

		/// <summary>
		/// Extracts CRC value from the provided filename
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		private string CRCFromFilename(string filename)
		{
			// This matches "hex.hex." and returns the whole match, not just the CRC group.
			Regex r = new Regex(@"[0-9a-fA-F]+\.([0-9a-fA-F]+)\.");
			Match m = r.Match(filename);

			if (!m.Success)
				return null;

			return m.Groups[0].Value;
		}

		protected FDMFile(string path, byte[] bytes)
		{
			mPath = path;
			mBytes = bytes;
			// Group 2 is an optional 4-hex-digit CRC in the name, group 3 is the extension, and
			// group 4 is an optional ".gz".
			Regex r = new Regex(@"([0-9a-zA-Z \-]*)\.*([0-9a-fA-F]{4})?\.+([0-9A-Za-z]{3,5})(\.gz)?");
			var match = r.Match(Path.GetFileName(path));

			//Extract out the gzip bytes from the flight file
			if (match.Groups[4].Success || (mBytes.Length > 1 && mBytes[0] == 0x1f && mBytes[1] == 0x8b))
			{
				mBytes = Util.Decompress(mBytes);
			}

			// The CRC is computed from the bytes after decompression when the name holds no CRC.
			mCRC = GetCRC(path, match, mBytes);

			//Grab the last modified date of the file
			if (File.Exists(path)) {
				FileInfo fileInfo = new FileInfo(path);
				ModifiedUTC = fileInfo.LastWriteTimeUtc;
			}
		}

		int GetCRC(string path, Match match, byte[] bytes)
		{
			var crcFromFilename = CRCFromFilename(path);

			if (match.Groups[2].Success)
			{
				return Convert.ToInt32(match.Groups[2].Value, 16);
			}
			else
			{
				// The checksum covers every byte passed in.
				return Util.getCrc(bytes, bytes.Length);
			}
		}

		/// <summary>
		/// Returns a uppercase string of the CRC value loaded from the file
		/// </summary>
		public string CRCString
		{
			get { return mCRC.ToString("X4"); }
		}

		/// <summary>
		/// Returns the raw bytes from the loaded flight file
		/// </summary>
		public byte[] Bytes
		{
			get { return mBytes; }
		}

		/// <summary>
		/// Returns the file name of the loaded file, with the extension removed
		/// </summary>
		public string ShortFilenameNoExtension
		{
			get
			{
				string path = mPath;

				if (mPath.LastIndexOfAny(new char[] { '\\', '/' }) != -1)
				{
					path = mPath.Substring(mPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
				}

				// This assumes the file name has at least 8 characters; a shorter name throws.
				return path.Substring(0, 8) + "." + this.CRCString;
			}
		}

		/// <summary>
		/// Returns the file name of the loaded file, with the extension included
		/// </summary>
		public string ShortFilename
		{
			get
			{
				string path = mPath;

				if (mPath.LastIndexOfAny(new char[] { '\\', '/' }) != -1)
				{
					path = mPath.Substring(mPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
				}

				// ".gz" names are taken to end in a 3-letter extension plus ".gz", which is 7
				// characters; other names are taken to have a 3-letter extension, which is 4
				// characters.
				string extension = mPath.EndsWith(".gz") ? mPath.Substring(mPath.Length - 7) : mPath.Substring(mPath.Length - 4);
				return path.Substring(0, 8) + "." + this.CRCString + extension;
			}
		}

		/// <summary>
		/// Returns the file's extension without any Gzip specific extension information
		/// </summary>
		public string ExtensionWithoutGzip
		{
			get
			{
				string extension = mPath.EndsWith(".gz") ? mPath.Substring(mPath.Length - 7) : mPath.Substring(mPath.Length - 4);
				// This turns ".abc.gz" into ".abc".
				return extension.Length == 7 ? extension.Substring(0, 4) : extension;
			}
		}

		/// <summary>
		/// Returns the full path of the loaded file
		/// </summary>
		public string ActualFullPath
		{
			get
			{
				return Path.GetFullPath(mPath);
			}
		}

		/// <summary>
		/// Returns the path of the loaded file, starting at its logs or flights folder, or the full path otherwise
		/// </summary>
		public string ActualRelativePath
		{
			get
			{
				if (mPath.Contains("ION100Logs"))
				{
					return mPath.Substring(mPath.IndexOf("ION100Logs"));
				}
				else if (mPath.Contains("flights"))
				{
					return mPath.Substring(mPath.IndexOf("flights"));
				}
				else
				{
					return Path.GetFullPath(mPath);
				}
			}
		}

		/// <summary>
		/// Returns the full path for where the FDMFile's Elevation file would be stored
		/// </summary>
		protected virtual string ElevationFullPath
		{
			get
			{
				string path = this.ActualFullPath;
				// This throws if the full path has no directory separator.
				path = path.Substring(0, path.LastIndexOfAny(new char[] { '\\', '/' }));
				return Path.Combine(path, this.ShortFilenameNoExtension);
			}
		}

		public string ElevationBinaryFullPath
		{
			get { return ElevationFullPath + "." + ELEVATION_BINARY_EXTENSION; }
		}

		public string ElevationJsonFullPath
		{
			get { return ElevationFullPath + "." + ELEVATION_JSON_EXTENSION; }
		}

		//Generates the expected relative path for files loaded to the cloud
		public string CorrectRelativePath
		{
			get { 
				string path = mPath;

				if (mPath.LastIndexOfAny(new char[] { '\\', '/' }) != -1)
				{
					path = mPath.Substring(mPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
				}

				// The name's first six characters are split into folders of 4 and 2 characters
				// under ION100Logs.
				return Path.Combine("ION100Logs", path.Substring(0, 4), path.Substring(4, 2), ShortFilename);
			}
		}

		//Returns whether or not the loaded file is a gzip
		public bool Gzip
		{
			get { return mPath.EndsWith(".gz"); }
		}
	}
}

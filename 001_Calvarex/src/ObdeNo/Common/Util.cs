using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Calvarex.ObdeNo.Common.Processing;
using CommonUtil = Calvarex.Common.Utilities.Util;

namespace Calvarex.ObdeNo.Common
{
	/// <summary>
	/// Helpers of the flight-data side. Files in Calvarex.ObdeNo.Common find this Util before the
	/// common one, so the common members they call are handed on from here.
	/// </summary>
	public static class Util
	{
		private static StreamWriter mExporter;

		public static bool IsApproximatelyEqual(double a, double b, double epsilon)
		{
			return Math.Abs(a - b) <= epsilon;
		}

		/// <summary>
		/// Unpacks the 64 12-bit words of a 96-byte ARINC 573/717 subframe.
		/// </summary>
		public static short[] Get573Frame(byte[] raw)
		{
			var frame = new Arinc717Frame(raw);
			return Enumerable.Range(1, frame.WordsPerSubframe).Select(i => (short)frame.GetWord(i)).ToArray();
		}

		/// <summary>
		/// The bytes from start up to, not including, end.
		/// </summary>
		public static byte[] GetBytes(byte[] data, int start, int end)
		{
			var bytes = new byte[end - start];
			Array.Copy(data, start, bytes, 0, bytes.Length);
			return bytes;
		}

		public static string GetString(byte[] bytes)
		{
			return CommonUtil.GetHexString(bytes);
		}

		public static int GetInt(string text)
		{
			int value;
			return int.TryParse(text, out value) ? value : 0;
		}

		/// <summary>
		/// Mirrors the bit order of a byte, so 0x01 becomes 0x80.
		/// </summary>
		public static byte Reverse(byte input)
		{
			return Arinc429Mangler.Reverse(input);
		}

		public static byte[] Reverse(byte[] bytes)
		{
			return bytes.Reverse().ToArray();
		}

		public static byte[] Resize(byte[] buffer, int size)
		{
			Array.Resize(ref buffer, size);
			return buffer;
		}

		public static int getCrc(byte[] buffer, int len)
		{
			return CommonUtil.getCrc(buffer, len);
		}

		public static byte[] Decompress(byte[] data)
		{
			return CommonUtil.Decompress(data);
		}

		public static void Save2Disk(string path, byte[] bytes)
		{
			File.WriteAllBytes(path, bytes);
		}

		public static bool FileExists(string path)
		{
			return File.Exists(path);
		}

		/// <summary>
		/// Null when the file is absent.
		/// </summary>
		public static object ReadXml(string path, Type type)
		{
			if (!File.Exists(path))
				return null;
			using (var stream = File.OpenRead(path))
				return new XmlSerializer(type).Deserialize(stream);
		}

		public static void WriteXml(string path, Type type, object value)
		{
			using (var stream = File.Create(path))
				new XmlSerializer(type).Serialize(stream, value);
		}

		public static void StartExportAppend(string filename)
		{
			CloseExporter();
			mExporter = new StreamWriter(filename, true);
		}

		public static void ExportAppend(string text)
		{
			mExporter.Write(text);
		}

		public static void CloseExporter()
		{
			mExporter?.Close();
			mExporter = null;
		}
	}
}

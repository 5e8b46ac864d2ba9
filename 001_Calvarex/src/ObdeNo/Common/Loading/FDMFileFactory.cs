using System.IO;
using System.Text.RegularExpressions;
using Calvarex.ObdeNo.Common.Loading;

namespace Calvarex.ObdeNo.Utilities
{
	/// <summary>
	/// Loads a recorder file named relative to FDMFile.BasePath: a unit's raw log
	/// (XXXXXXXX[.CCCC].EXT[.gz]) or .flight file becomes an ObdeNoFile, anything else a
	/// third-party ARINC 717 file.
	/// </summary>
	public class FDMFileFactory
	{
		public static FDMFileFactory Instance { get; } = new FDMFileFactory();

		private static readonly Regex ObdeNoLogName = new Regex(@"^[0-9a-fA-F]{8}\.([0-9a-fA-F]{4}\.)?[Ll0-9A-Fa-f]{3}(\.gz)?$");

		public FDMFile LoadFile(string relativePath, string elevationPath)
		{
			string path = Path.Combine(FDMFile.BasePath ?? "", relativePath);
			byte[] bytes = File.ReadAllBytes(path);
			string name = Path.GetFileName(path);
			if (ObdeNoLogName.IsMatch(name) || name.ToLower().Contains(".flight"))
				return new ObdeNoFile(path, bytes);
			return new Arinc717File(path, bytes);
		}
	}
}

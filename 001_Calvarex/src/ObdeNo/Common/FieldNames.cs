/*
 * Holds editable display labels for eight analog and eight digital inputs. Read, Exists and Write
 * store them as one XML file per name under the project folder.
 */
namespace Calvarex.ObdeNo.Common
{
	public class FieldNames
	{
		//==========
		static string partialPath_ = null;

		static void Init()
		{
			if(partialPath_ == null)
				partialPath_ = CalvarexApplication.ProjectRoot + @"\FN";
		}
		//==========
		public FieldNames Read(string name)
		{
			Init();
			object obj = Util.ReadXml(partialPath_+name+".xml",typeof(FieldNames));
			if(obj != null)
				return (FieldNames)obj;
			// Returns the default labels when the file could not be read.
			return new FieldNames();
		}
		//==========
		public static bool Exists(string name)
		{
			Init();
			return Util.FileExists(partialPath_+name+".xml");
		}
		//==========
		public void Write(string name)
		{
			Init();
			Util.WriteXml(partialPath_+name+".xml",typeof(FieldNames),this);
		}

		//==========
		public string analog1 = "Analog 1";
		public string analog2 = "Analog 2";
		public string analog3 = "Analog 3";
		public string analog4 = "Analog 4";
		public string analog5 = "Analog 5";
		public string analog6 = "Analog 6";
		public string analog7 = "Analog 7";
		public string analog8 = "Analog 8";

		public string digIn1 = "Digital Input 1";
		public string digIn2 = "Digital Input 2";
		public string digIn3 = "Digital Input 3";
		public string digIn4 = "Digital Input 4";
		public string digIn5 = "Digital Input 5";
		public string digIn6 = "Digital Input 6";
		public string digIn7 = "Digital Input 7";
		public string digIn8 = "Digital Input 8";
	}

}

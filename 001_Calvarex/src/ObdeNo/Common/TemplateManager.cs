using Calvarex.ObdeNo.Common.Translations;
using System;
using System.Collections.Generic;
using System.IO;

namespace Calvarex.ObdeNo.Common
{
    /* Templates need to be called by the same name
    as Json files. */
    public class TemplateManager : ITemplateProvider
    {
        private string templatesPath_;

        public TemplateManager(string templatesPath)
        {
            this.templatesPath_ = templatesPath;
        }

        public void SaveTemplate(string json)
        {
			string filename = MakeFilename(TranslationTemplate.Deserialize(json));
            string fullname = Path.Combine(templatesPath_, filename);
            // The path check runs before any write, so a name that leaves templatesPath_ throws
            // ArgumentException and no file is created.
            EnsureInsideTemplatesPath(fullname);
            Logger.Info("Saving template: " + fullname);
            StreamWriter sw = new StreamWriter(new FileStream(fullname, FileMode.Create, FileAccess.Write));
            sw.Write(json);
            sw.Close();
        }

        public List<string> LoadTemplates(List<string> templateNames)
        {
            List<string> templates = new List<string>();

            foreach (string file in Directory.GetFiles(templatesPath_, "*.iot"))
            {
				StreamReader sr = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read));
				string json = sr.ReadToEnd();
				sr.Close();
				
				TranslationTemplate template = TranslationTemplate.Deserialize(json);
                // A null list loads every template. Every .iot file is deserialized even when it
                // is then skipped.
                if(templateNames == null || templateNames.Contains(template.Name))
                    templates.Add(json);
            }

            return templates;
        }

		private static string MakeFilename(TranslationTemplate template)
		{
			// Spaces become underscores and case is folded, so names that differ only in these
			// collide and overwrite each other.
			return template.Name.ToLowerInvariant().Replace(' ', '_') + ".iot";
		}

		private void EnsureInsideTemplatesPath(string fullname)
		{
			string baseDir = Path.GetFullPath(string.IsNullOrEmpty(templatesPath_) ? "." : templatesPath_);
			string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
			string target = Path.GetFullPath(string.IsNullOrEmpty(templatesPath_) ? Path.Combine(baseDir, fullname) : fullname);
			if (!target.StartsWith(prefix, StringComparison.Ordinal))
				throw new ArgumentException("Template name does not map to a file in the templates folder: " + fullname);
		}
		
		/*This method loads templates. Some of the
		templates have newly added fields which don't get
		saved to disk. This meant that the fields are missing
		from the template once it's saved (deserialized and 
		serialized). It's best to deserialize, add missing
		fields (defaults) and then save the template back 
		to disk. Otherwise the template has to be manually
		updated each time a new item is added.

		Deserialize - Add missing fields - Serialize - Save.*/
		public void UpdateTemplates()
        {
            // This rewrites every template under its name-derived filename. A file named otherwise
            // gets a second copy, and the original stays.
            List<string> templates = LoadTemplates(null);
            foreach (string t in templates)
            {
                TranslationTemplate tt = TranslationTemplate.Deserialize(t);
                TranslationTemplate.AddMissingDefaults(tt);
                SaveTemplate(TranslationTemplate.Serialize(tt));
            }
        }
    }
}

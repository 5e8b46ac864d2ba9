/*
 * Writes an ARINC 429 file from a log list by working out the output path and passing it to
 * Arinc429Writer.WriteFile, and returns what that call returns.
 */
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Utilities;
using System.IO;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;
using Calvarex.ObdeNo.Common.Translations.Export;

namespace Calvarex.ObdeNo.Common.Output
{
    public class SpecialOutputWriter
    {
        public static string WriteArinc429(string fileStem, string outputFolder, string filePath, List<ION100Log> logs)
        {
            var writer = new Arinc429Writer();
            return writer.WriteFile(GetOutputFileName(fileStem, outputFolder, filePath) + ".ar429", logs);
        }

        private static string GetOutputFileName(string fileStem, string outputFolder, string inputFilePath)
        {
            // The name is fileStem if given, else the input file name without its extension, else
            // unknown. For example, logs/flight7.bin with folder out and no stem gives
            // out/flight7. A null folder returns the bare name.
            string fileOut = inputFilePath == null ? "unknown" : Path.GetFileNameWithoutExtension(inputFilePath);

            if (fileStem != null)
                fileOut = fileStem;

            if (outputFolder == null)
                return fileOut;

            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            return Path.Combine(outputFolder, fileOut);
        }
    }
}

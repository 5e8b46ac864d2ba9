/*
 * Exports the third-party FDM files listed in the processing info to one output file. ExportToFile
 * validates the job, builds an exporter from the template and time range, and resolves the output
 * path. It then either streams or writes through the base Export loop, and disposes the exporter
 * afterwards. That loop calls GetEncoder, which loads every file concurrently, collects the ARINC
 * 717 frames in list order and wraps them in an Arinc717FlightProcessor bounded by StartUTC and
 * EndUTC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Output.Logical;
using Calvarex.ObdeNo.Common.Output.Raw;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Utilities;

namespace Calvarex.ObdeNo.Common.Utilities.LibraryManagement
{

    public class ThirdPartyProcessJob : ProcessJob
    {
        private List<FDMFileInfo> mFiles = new List<FDMFileInfo>();

        public ThirdPartyProcessJob(ProcessingInfo processingInfo, long startUtc, long endUtc)
            : base(processingInfo, startUtc, endUtc)
        { }

        public override void ExportToFile(ExporterFactory.ExportFormat format, string outputFolder, bool force = false)
        {
            // This check runs before PrepareForExport, so a missing sample rate is reported ahead
            // of any other validation error.
            if (format == ExporterFactory.ExportFormat.CDF && SampleRate == null)
                throw new ApplicationException("Cannot export CDF without a Sample Rate set.");

            PrepareForExport();

            WriterBase exporter = ExporterFactory.Instance.CreateExporter(
                format, ProcessingInfo.Template, StartUTC, EndUTC, SampleRate);

            // Both must be set before OutputPath is read, because its getter throws when either is
            // null.
            this.Extension = exporter.PreferredExtension;
            this.OutputFolder = outputFolder;

            // With force set, an existing file is deleted; without it, the next check throws.
            if (File.Exists(OutputPath) & force)
                File.Delete(OutputPath);

            if (File.Exists(OutputPath))
                throw new Exception($"File {OutputPath} already exists and the force flag has not been set.");

            try
            {
                if (exporter.SupportsStreaming)
                    ExportToStream(exporter, new FileStream(OutputPath, FileMode.Create, FileAccess.Write));
                else
                {
                    exporter.InitFileExport(OutputPath);
                    Export(exporter);
                }
            }
            finally
            {
                (exporter as IDisposable)?.Dispose();
            }
        }

        protected override void PrepareForExport()
        {
            base.PrepareForExport();

            if (ProcessingInfo.FDMFiles == null || ProcessingInfo.FDMFiles.Count == 0)
                throw new InvalidOperationException("No third party fdm files selected, no point in doing any processing.");
        }

        #region Specialized Exporting

        private List<Arinc717Frame> LoadArinc717Data(WriterBase exporter)
        {
            List<Arinc717Frame> frames = new List<Arinc717Frame>();
            List<Task<FDMFile>> loadTasks = new List<Task<FDMFile>>();

            // Every load starts before any wait, so files load concurrently while the loop below
            // waits in list order, keeping frames in FDMFiles order.
            foreach (var fileInfo in ProcessingInfo.FDMFiles)
                loadTasks.Add(base.FetchFileAsync(fileInfo.relative_path, fileInfo.ElevationPath));

            int counter = 0;
            foreach (var task in loadTasks)
            {
                task.Wait();
                Logger.Info("{0}/{1} loaded. [{2}]", ++counter, loadTasks.Count, task.Result.ActualRelativePath);

                // The exporter may be null, in which case only the log line reports progress.
                if (exporter != null)
                    exporter.ReportLoadProgress(counter, loadTasks.Count);

                // Files that are not Arinc717File are still loaded but add no frames.
                if (task.Result as Arinc717File != null)
                    frames.AddRange((task.Result as Arinc717File).Frames);
            }

            Logger.Info("Done loading third party files.");

            return frames;
        }

        protected override FlightProcessor2 GetEncoder(WriterBase exporter)
        {
            return new Arinc717FlightProcessor(LoadArinc717Data(exporter), ProcessingInfo.Template, ProcessingInfo.Vehicle)
            {
                ExternalStart = StartUTC,
                ExternalEnd = EndUTC
            };
        }
        #endregion
    }
}

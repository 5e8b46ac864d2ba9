using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Output.Flight3;
using Calvarex.ObdeNo.Common.Output.Logical;
using Calvarex.ObdeNo.Common.Output.Raw;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Utilities;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Utilities.LibraryManagement
{
    /// <summary>
    /// Base for exporting one vehicle's recorded data between StartUTC and EndUTC. Subclasses
    /// supply the encoder and the way the output file is written.
    /// </summary>
    public abstract class ProcessJob
    {
        #region S3 Info

        protected const string S3_OBDENO_BUCKET = "websentinel-obdeno";
        protected const string S3_KEY_ID = "YOUR_S3_KEY_ID";
        protected const string S3_SECRET_KEY = "YOUR_S3_SECRET_KEY";
        #endregion

        #region Configuration Properties

        /// <summary>
        /// Additional alignment information, such as third party file information.
        /// </summary>
        public ProcessingInfo ProcessingInfo { get; set; }

        /// <summary>
        /// The time (in UTC milliseconds) to output to, all previous data will be dropped.
        /// </summary>
        public long StartUTC { get; set; } = long.MaxValue;

        /// <summary>
        /// The time (in UTC milliseconds) to end output, all data after this time will be dropped.
        /// </summary>
        public long EndUTC { get; set; }

        /// <summary>
        /// Sets sample rate for encoders and exports that require it. If null, no alignment will be done.
        /// </summary>
        public int? SampleRate { get; set; }

        public string BasePath { get; set; }

        public string ElevationsPath { get; set; }

        public bool CacheToS3 { get; set; }

        #endregion

        #region Derived Properties

        public string OutputFileStem { get; set; }

        public string OutputFolder { get; set; }

        public string Extension { get; set; }

        /// <summary>
        /// Throws until ExportToFile has set Extension and OutputFolder. When OutputFileStem is
        /// null, the name is built from the vehicle and the time span.
        /// </summary>
        public string OutputPath
        {
            get
            {
                if (Extension == null)
                    throw new InvalidOperationException("No Extension specified.");

                if (OutputFolder == null)
                    throw new InvalidOperationException("No Output Folder specified.");

                OutputFolder = OutputFolder ?? "";

                return Path.Combine(OutputFolder, (OutputFileStem ?? FileName) + "." + Extension);
            }
        }

        /// <summary>
        /// Needs ProcessingInfo.Vehicle to be set. For example, vehicle "N1" with StartUTC 0 and
        /// EndUTC 60000 gives "N1 19700101000000-19700101000100".
        /// </summary>
        private string FileName
        {
            get
            {
                return
                    ProcessingInfo.Vehicle.Name + " " +
                    new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(StartUTC).ToString("yyyyMMddHHmmss") + "-" +
                    new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(EndUTC).ToString("yyyyMMddHHmmss");
            }
        }
        #endregion

        #region Export Methods

        public ProcessJob(ProcessingInfo processingInfo, long start, long end)
        {
            this.ProcessingInfo = processingInfo;
            this.StartUTC = start;
            this.EndUTC = end;
        }

        public abstract void ExportToFile(ExporterFactory.ExportFormat format, string outputFolder, bool force = false);

        /// <summary>
        /// StartUTC defaults to long.MaxValue and EndUTC to 0, so these values mean the times were
        /// never set.
        /// </summary>
        protected virtual void PrepareForExport()
        {
            if (EndUTC == 0 || StartUTC == long.MaxValue)
                throw new InvalidOperationException("Start and End times must be valid before any export can happen.");

            if (ProcessingInfo == null)
                throw new InvalidOperationException("Failed to fetch processing info, cannot continue.");

            if (ProcessingInfo.Template == null)
                throw new InvalidOperationException("No template found for this vehicle and time, cannot continue.");
        }

        /// <summary>
        /// Call this when all of the processing data has been gathered and we are ready for exporting.
        /// </summary>
        /// <param name="exporter">The exporter that will be used to process the data.</param>
        protected virtual void Export(WriterBase exporter)
        {

            // A write can run while the next block is read and resampled. Only one write is ever
            // outstanding, so blocks reach the writer in the order they were read.
            Task currentWrite = null;
            FlightProcessor2 processor = GetEncoder(exporter);

            double reportCheck = 0;

            while (processor.DataRemains)
            {
                FlightData2 data = processor.NextFlightData();
                InspectBlock(data);

                if (SampleRate != null)
                    data.ResampleAll(SampleRate.Value);
                
                //Wait for the previous write operation to complete, if any.
                if (currentWrite != null)
                    currentWrite.Wait();

                currentWrite = WriteOutput(exporter, data);

                // Fraction of the span covered so far. For example, start 0, end 1000 and a block
                // ending at 250 gives 0.25. It is logged only after a rise of at least 10 points
                // since the last report.
                double progress = (double)(data.ExternalEndTime - StartUTC)/(EndUTC - StartUTC);

                if (progress - reportCheck >= 0.1)
                {
                    reportCheck = progress;

                    Logger.Info("Processing: {0:P0} complete.", progress);
                }

            }


            // Wait for the final write so that all data is written before returning.
            if (currentWrite != null)
                currentWrite.Wait();

            
        }

        protected virtual void ExportToStream(WriterBase exporter, Stream stream)
        {
            Stream exportStream = stream;
            // Flight3 writers get the target stream wrapped in a ForkStream.
            if (exporter is Flight3Writer)
            {
                exportStream = new ForkStream(stream);
            }

            exporter.InitStream(exportStream);
            Export(exporter);
        }

        #endregion

        protected abstract FlightProcessor2 GetEncoder(WriterBase exporter);

        /// <summary>
        /// Runs the job's data-level checks on each processed block; the base job has none.
        /// </summary>
        protected virtual void InspectBlock(FlightData2 data) { }

        #region Asynchronous Methods

        protected virtual async Task<FDMFile> FetchFileAsync(string filePath, string elevationPath)
        {
            FDMFile file = null;

            await Task.Run(() => { file = FDMFileFactory.Instance.LoadFile(filePath, elevationPath); });
            return file;

        }

        /// <summary>
        /// Runs the write on the thread pool so that Export can keep reading data meanwhile.
        /// </summary>
        protected static async Task WriteOutput(WriterBase exporter, FlightData2 data)
        {
            await Task.Run(() => { exporter.Write(data); });
        }
        #endregion
    }
}

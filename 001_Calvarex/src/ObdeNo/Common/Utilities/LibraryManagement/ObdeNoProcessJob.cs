/*
 * Runs an export of ObdeNo log data for a time window. The logs either come ready-made through
 * SetLogs or are fetched from the raw log files listed in ProcessingInfo. ExportToFile first
 * validates its input, then calls PrepareForExport, which creates the optional quality inspector
 * and checks that there is something to process. It then gets a writer from ExporterFactory and
 * either streams to a new file or lets the writer open the path itself. GetEncoder wraps the
 * result of LoadObdeNoData in a flight processor, and LoadObdeNoData fetches files only while
 * mLogs is still null. AddFile and CanAppendFile grow the file list and widen StartUTC/EndUTC.
 * CacheFlight3ToS3 separately uploads a stream to Amazon S3 and logs its progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Common.Reporting;

namespace Calvarex.ObdeNo.Common.Utilities.LibraryManagement
{
    public class ObdeNoProcessJob : ProcessJob
    {
        /// <summary>
        /// This stays null unless PerformQualityChecks was true when PrepareForExport ran, so the
        /// null-conditional calls skip the checks.
        /// </summary>
        QualityInspector mQualityInspector;

        public string ObdeNoSerial;

        /// <summary>
        /// Holds the last percentage logged, so each 10% step is written once.
        /// </summary>
        int last_percent_done = 0;

        /// <summary>
        /// These entries drive the fetches in LoadObdeNoData and are also added to through AddFile.
        /// </summary>
        private List<ObdeNoFileInfoEntry> Files = new List<ObdeNoFileInfoEntry>();

        public ObdeNoProcessJob(ProcessingInfo processingInfo, long start, long end) : base(processingInfo, start, end)
        {

        }

        public bool PerformQualityChecks
        {
            get;
            set;
        }

        /// <summary>
        /// Export
        /// </summary>
        /// <param name="format"></param>
        /// <param name="outputFolder"></param>
        /// <param name="force"></param>
        public override void ExportToFile(ExporterFactory.ExportFormat format, string outputFolder, bool force = false)
        {
            // Throw exceptions for things we can't process
            if(format == ExporterFactory.ExportFormat.CDF && !SampleRate.HasValue)
                throw new ApplicationException("Cannot export CDF without a Sample Rate set.");

            // This runs before the writer or any file is created, so a missing input fails without
            // touching the output folder.
            PrepareForExport();

            //Set up the writer
            WriterBase exporter = ExporterFactory.Instance.CreateExporter(format, ProcessingInfo.Template, StartUTC, EndUTC, SampleRate);
            // The writer's preferred extension and the output folder are stored before OutputPath
            // is checked below.
            this.Extension = exporter.PreferredExtension;
            OutputFolder = outputFolder;
            // With force set, an existing file is deleted; without it, the next line throws, so an
            // existing file is never silently replaced.
            if (File.Exists(OutputPath) && force) File.Delete(OutputPath);
            if (File.Exists(OutputPath))
                throw new Exception(string.Format("File {0} already exists and the force flag has not been set.", OutputPath));

            // The finally block disposes the writer whenever it implements IDisposable, including
            // when the export throws.
            try
            {
                // A streaming writer gets a FileStream opened with FileMode.Create, while any
                // other writer opens OutputPath itself through InitFileExport.
                if (exporter.SupportsStreaming)
                {
                    // Export path
                    Stream outputStream = new FileStream(OutputPath, FileMode.Create, FileAccess.Write);
                    ExportToStream(exporter, outputStream);
                }
                else
                {
                    // Fall back on the old export to file method
                    exporter.InitFileExport(OutputPath);
                    Export(exporter);
                }
            }
            finally
            {
                (exporter as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// This function takes a flight3 file as an input stream
        /// </summary>
        /// <param name="fileStream"> Stream used to take in the flight3 file the user wants to cache to S3. </param>
        /// <param name="s3Key"> Key the file is stored under in S3. </param>
        public void CacheFlight3ToS3(Stream fileStream, string s3Key)
        {
            Logger.Info("Caching flight3 file: " + s3Key);

            //code to push the args in a way to use .net sdk to upload
            TransferUtility fileTransferUtility = new TransferUtility(S3_KEY_ID, S3_SECRET_KEY, RegionEndpoint.USEast1);
            
            // Use TransferUtility to make it easier to upload to S3
            TransferUtilityUploadRequest request = new TransferUtilityUploadRequest
            {
                Key = s3Key,
                BucketName = S3_OBDENO_BUCKET,
                InputStream = fileStream,
                AutoCloseStream = true
            };
            // The handler is attached only for this upload and detached once Upload returns.
            // Because AutoCloseStream is true, the upload closes fileStream, so the caller cannot
            // reuse it.
            request.UploadProgressEvent += Flight3_UploadProgressEvent;
            fileTransferUtility.Upload(request);
            request.UploadProgressEvent -= Flight3_UploadProgressEvent;
        }

        private void Flight3_UploadProgressEvent(object sender, UploadProgressArgs e)
        {
            // Only multiples of ten are logged, each once: a run reporting 9, 10, 10, 20 logs 10
            // and 20. Since the field starts at 0, 0% is not logged on the first upload.
            if (e.PercentDone % 10 == 0 && e.PercentDone != last_percent_done)
            {
                Logger.Info("Progress: {0} %", e.PercentDone);
                last_percent_done = e.PercentDone;
            }
        }
        
        protected override void PrepareForExport()
        {
            base.PrepareForExport();

            if(PerformQualityChecks)
            {
                // A new inspector is built for each export, keyed by the device ESN.
                mQualityInspector = new QualityInspector(ProcessingInfo.Device.Esn);
            }

            // This throws only when there are neither raw log files nor logs supplied through
            // SetLogs.
            if(ProcessingInfo.RawLogFiles == null || ProcessingInfo.RawLogFiles.Count == 0)
            {
                if(mLogs == null) throw new InvalidOperationException("No raw log files selected and no local files, no point in doing any processing.");
            }
        }


        /// <summary>
        /// Holds the logs supplied by SetLogs or loaded by LoadObdeNoData. Once set, later loads
        /// reuse them without fetching again.
        /// </summary>
        private List<ION100Log> mLogs;

        protected override FlightProcessor2 GetEncoder(WriterBase exporter)
        {

           
            // The job's window is passed as the external start and end of the processor.
            return new ObdeNoFlightProcessor(LoadObdeNoData(exporter), ProcessingInfo.Template, ProcessingInfo.Vehicle) { ExternalStart = StartUTC, ExternalEnd = EndUTC };
        }

        protected override void InspectBlock(FlightData2 data)
        {
            // This does nothing when no inspector was created.
            mQualityInspector?.RunQualityChecks(data);
        }

        public void SetLogs(List<ION100Log> logs)
        {
            // Calling this before an export skips fetching and lets PrepareForExport accept an
            // empty RawLogFiles list.
            mLogs = logs;
        }

        private ObdeNoData LoadObdeNoData(WriterBase exporter)
        {
            if(mLogs == null)
            {
                // Populate files
                foreach(RawLogInfo rawLog in ProcessingInfo.RawLogFiles)
                {
                    ObdeNoFileInfoEntry file = new ObdeNoFileInfoEntry();
                    file.FilePath = rawLog.relative_path;
                    // One leading slash is stripped, so "/a/12AB34CD.9F00.L00.gz" becomes a
                    // relative "a/...". ElevationPath is derived from the same value.
                    if(file.FilePath.StartsWith("/")) file.FilePath = file.FilePath.Substring(1);
                    file.Filename = rawLog.filename;
                    file.StartUTC = rawLog.start_utc;
                    file.EndUTC = rawLog.end_utc;
                    Files.Add(file);
                }

                Logger.Info("Loading {0} files.", Files.Count);

                mLogs = new List<ION100Log>();
                Logger.Debug("Started loading ObdeNo log files.");
                // Fetch them from s3 / unzip /add
                List<Task<FDMFile>> fileTasks = Files.Select(file => FetchFileAsync(file.FilePath, file.ElevationPath)).ToList();
                
                // The tasks are consumed in list order, so logs are appended in the order of Files
                // whatever order the fetches finish in.
                int taskCount = 0;

                foreach(Task<FDMFile> fileTask in fileTasks)
                {
                    // Wait blocks until the fetch finishes, and a faulted fetch rethrows here as
                    // an AggregateException, which ends the load.
                    fileTask.Wait();
                    Logger.Info("{0}/{1} loaded. [{2}]", ++taskCount, fileTasks.Count, fileTask.Result.ActualRelativePath);
                    exporter?.ReportLoadProgress(taskCount, Files.Count);

                    // Results that are not ObdeNoFile still count toward progress but add no logs.
                    if(fileTask.Result is ObdeNoFile)
                    {
                        mQualityInspector?.RunQualityChecks((ObdeNoFile)fileTask.Result);
                        mLogs.AddRange((fileTask.Result as ObdeNoFile).Logs);
                    }
                }
            }
            Logger.Debug("Done loading ObdeNo log files.");
            // A new ObdeNoData is created on every call and wraps the same cached list.
            return new ObdeNoData(mLogs);

        }


        // Allows files to be added back to this collection (useful for processing segments of a flight)
        public void AddFile(ObdeNoFileInfoEntry file)
        {
            // Adding a file widens the job's window so that it covers the file's range.
            if(file.StartUTC < StartUTC)    StartUTC = file.StartUTC;
            if(file.EndUTC > EndUTC)        EndUTC = file.EndUTC;

            Files.Add(file);
            
            if(ObdeNoSerial == null)
            {
                // The serial is taken only from the first file added: "4" followed by the first
                // four characters of its file name. For example, "1234ABCD.L00" gives "41234", and
                // a file name shorter than four characters throws.
                ObdeNoSerial = "4" + Path.GetFileName(file.Filename).Substring(0, 4);
            }
        }

        public bool CanAppendFile(ObdeNoFileInfoEntry file)
        {
            // Make an assessment as to whether additional files are required for added
            const int MAX_OBDENO_AVAILABILITY_MS = 10000;
            // A file qualifies when its start lies within 10000 of the job's end on either side.
            // With EndUTC at 1,000,000, a start of 1,009,999 qualifies and 1,010,000 does not.
            return Math.Abs(file.StartUTC - EndUTC) < MAX_OBDENO_AVAILABILITY_MS;
        }

        public string Username
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }
    }
}

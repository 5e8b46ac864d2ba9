using System;
using System.IO;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;

namespace Calvarex.ObdeNo.Common.Output
{
    /// <summary>
    /// Lifecycle: Init, then optionally InitFileExport/InitStream, then Write for each data set.
    /// </summary>
    public abstract class WriterBase
    {
        /// <summary>
        /// Must be called before Write() to set up the writer with export information
        /// </summary>
        public virtual void Init(ExporterFactory.ExportFormat format, TranslationTemplate template, Int64 startUtc = 0, Int64 endUtc = 0, int? sampleRateHz = null)
        {
            Format = format;
            Template = template;
            // 0 is the default for both bounds of the UTC range.
            StartUTC = startUtc;
            EndUTC = endUtc;
            SampleRateHz = sampleRateHz;
        }

        /// <summary>
        /// Called before export with the final set of input files.
        /// </summary>
        /// <param name="path"></param>
        public virtual void InitFileExport(string path) { }
     
        /// <summary>
        /// Initializes the output stream, if supported
        /// </summary>
        /// <param name="stream"></param>
        public virtual void InitStream(Stream stream)
        {
            // Writers that report SupportsStreaming must override this.
            throw new NotImplementedException("InitStream not implemented by this writer.");
        }

        public ExporterFactory.ExportFormat Format { get; private set; }
        public TranslationTemplate Template { get; private set; }

        protected Int64 StartUTC { get; private set; }
        protected Int64 EndUTC { get; private set; }
        protected int? SampleRateHz { get; private set; }

        /// <summary>
        /// Called once for each file load, in addition to any loads triggered by Write calls.
        /// </summary>
        /// <param name="filesLoaded"></param>
        /// <param name="totalFiles"></param>
        public virtual void ReportLoadProgress(int filesLoaded, int totalFiles)
        { }

        /// <summary>
        /// Gets the extension that should be used for this export type
        /// </summary>
        public abstract string PreferredExtension { get; }

        /// <summary>
        /// True if the writer supports streaming data out
        /// </summary>
        public virtual bool SupportsStreaming => false;

        /// <summary>
        /// Writes data, as set up by Init()
        /// </summary>
        /// <param name="data"></param>
        public abstract void Write(FlightData2 data);
    }
}

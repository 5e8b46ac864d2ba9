/*
 * Maps each export format to a writer type and hands out initialized writers from one lazily
 * created shared instance. The private constructor registers the writers that are built by
 * reflection. ARINC717 never goes through the table and is chosen from the template instead. CDF,
 * and any other format without an entry, must be added through RegisterExporter before
 * CreateExporter is asked for it, or the dictionary lookup throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Output.Flight3;
using Calvarex.ObdeNo.Common.Translations;

namespace Calvarex.ObdeNo.Common.Utilities.LibraryManagement
{
    public class ExporterFactory
    {
        public enum ExportFormat
        {
            CDF,
            CSV,
            ARINC717,
            FLIGHT3,
            ARINC717_DESCRIPTION,
            PORT_A,
            PORT_B,
            PORT_C,
            ARINC429
        }
        private static ExporterFactory mInstance;

        private Dictionary<ExportFormat, Type> mFormatLookup = new Dictionary<ExportFormat, Type>();

        private ExporterFactory()
        {
            //CDF writer normally takes a while to construct so pass it in instead.
            RegisterExporter(ExportFormat.CSV, typeof(CSVWriter2));
            RegisterExporter(ExportFormat.FLIGHT3, typeof(Flight3Writer));
            RegisterExporter(ExportFormat.ARINC717_DESCRIPTION, typeof(Arinc717DescriptionWriter));
            // The three port formats share one writer type, and Init receives the format so each
            // instance knows which port it serves.
            RegisterExporter(ExportFormat.PORT_A, typeof(PortOutputWriter));
            RegisterExporter(ExportFormat.PORT_B, typeof(PortOutputWriter));
            RegisterExporter(ExportFormat.PORT_C, typeof(PortOutputWriter));
            RegisterExporter(ExportFormat.ARINC429, typeof(Arinc429WriterNew));
        }

        public static ExporterFactory Instance
        {
            get
            {
                // The first access builds the instance and runs the registrations, and later
                // accesses reuse it.
                return mInstance ?? (mInstance = new ExporterFactory());
            }
        }

        public void RegisterExporter(ExportFormat format, Type writerType)
        {
            // Dictionary.Add throws ArgumentException if the same format is registered twice, so
            // an existing entry cannot be replaced.
            mFormatLookup.Add(format, writerType);
        }

        public WriterBase CreateExporter(ExportFormat format, TranslationTemplate template, long startUtc, long endUtc, int? sampleRateHz)
        {
            WriterBase result;
            if(format == ExportFormat.ARINC717)
            {
                // The template's NewExportEnabled flag picks between the two ARINC 717 writers.
                result = (!template.Arinc717Settings.NewExportEnabled) ? new Arinc717Writer() : new Arinc717WriterNew();
            }
            else
            {
                // The registered type needs a public parameterless constructor and must derive
                // from WriterBase, or the cast fails.
                result = (WriterBase)Activator.CreateInstance(mFormatLookup[format]);
            }

            result.Init(format, template, startUtc, endUtc, sampleRateHz);
            return result;
        }
    }
}

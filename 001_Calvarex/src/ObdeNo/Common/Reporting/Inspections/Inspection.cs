/*
 * Base for quality checks. It offers four empty virtual hooks, for FlightData, FlightData2,
 * decoded logs and raw bytes, and a subclass overrides only the ones it needs. Found issues are
 * raised through the ReportQualityIssue event.
 */
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public abstract class Inspection
    {
        public delegate void QualityIssueEventHandler(object sender, QualityIssue issue);
        public event QualityIssueEventHandler ReportQualityIssue;

        protected void OnReportQualityIssue(QualityIssue issue)
        {
            // With no subscriber, the issue is dropped silently.
            if (ReportQualityIssue != null)
            {
                ReportQualityIssue(this, issue);
            }
        }

        public virtual void InspectData(FlightData data)
        {
        }

        public virtual void InspectData(FlightData2 data)
        {
        }

        public virtual void InspectLogs (List<ION100Log> logs)
        {
        }


        public virtual void InspectRawFile(byte[] bytes)
        {
        }
    }
}

/*
 * Runs a fixed set of six inspections over a device's files and posts each issue found through
 * ObdeNoRestApiController. The file overload of RunQualityChecks runs the raw-byte checks and
 * posts file-level issues itself, while the FlightData2 overload runs the log and data checks.
 * Issues raised by inspections pass through one handler, which fills in file name and serial from
 * the file last given to the file overload, so that overload must run first for each file.
 */
using Calvarex.ObdeNo.Common.Logging;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Reporting.Inspections;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Utilities;
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.REST;

namespace Calvarex.ObdeNo.Common.Reporting
{
    public class QualityInspector
    {
        private ObdeNoRestApiController mServer;
        private List<Inspection> QualityInspections;
        private ObdeNoFile mObdeNoFile;

        public QualityInspector(String serial)
        {
            // Uses the controller's default credentials.
            mServer = new ObdeNoRestApiController();

            QualityInspections = new List<Inspection>();
            QualityInspections.Add(new GpsDropoutInspection());
            QualityInspections.Add(new BatteryVoltageInspection());
            QualityInspections.Add(new StartLogsInspection());
            QualityInspections.Add(new IMUDropoutInspection());
            QualityInspections.Add(new LogWriterInspection());
            QualityInspections.Add(new TimeTravelInspection());

            foreach (var inspection in QualityInspections)
            {
                inspection.ReportQualityIssue += inspection_ReportQualityIssue;
            }
        }

        public void RunQualityChecks(ObdeNoFile file)
        {
            // Stored before the inspections run, because their shared handler reads it.
            mObdeNoFile = file;
            foreach (var inspection in QualityInspections)
            {
                inspection.InspectRawFile(file.Bytes);
            }
            if(file.Logs == null)
            {
                // These file-level issues are posted directly, bypassing the handler, so they are
                // not logged and set their own file name and serial.
                mServer.SaveQualityIssue(new QualityIssue(file.ShortFilename, QualityIssue.QualityIssueTypes.EMPTY_FILE,
                    "Empty log file, occurrance time unknown.", mObdeNoFile.Serial, DateTime.UtcNow));
            }
            if (file.ChecksumErrorCount > 0)
            {
                // The total counts good and bad entries together: 90 parsed logs and 10 bad CRCs
                // read as 10 entries out of 100 in total.
                mServer.SaveQualityIssue(new QualityIssue(file.ShortFilename, QualityIssue.QualityIssueTypes.CRC_ERRORS,
                    "There were " + file.ChecksumErrorCount + " log entries which had incorrect crcs, "
                    + (file.Logs.Count + file.ChecksumErrorCount) + " log entries in total.", mObdeNoFile.Serial,
                    DateTime.UtcNow));
            }
            if (file.CRCError)
            {
                mServer.SaveQualityIssue(new QualityIssue(file.ShortFilename, QualityIssue.QualityIssueTypes.CRC_ERROR,
                    "The CRC in the finish log does not match the expected CRC.", mObdeNoFile.Serial, DateTime.UtcNow));
            }
        }

        public void RunQualityChecks(Calvarex.ObdeNo.Common.Processing.FlightData2 data)
        {
            foreach(var inspection in QualityInspections)
            {
                // For each inspection, the log check runs before the data check.
                inspection.InspectLogs(data.Logs);
                inspection.InspectData(data);
            }
        }

        /// <summary>
        /// Uses the file from the last file-level check; called before any file is set, mObdeNoFile
        /// is null.
        /// </summary>
        private void inspection_ReportQualityIssue(object sender, QualityIssue issue)
        {
            // Fill in the supplementary data that may not be filled in.
            issue.LogFileName = mObdeNoFile.ShortFilename;
            issue.ObdeNoSerial = mObdeNoFile.Serial;
            Logger.Warn("Quality Issue [{0}: {1}] {2}", issue.LogFileName, issue.Type.ToString(), issue.Summary);

            // Inspections that cannot tell when an issue happened pass DateTime.MinValue, which
            // becomes the time of reporting.
            if (issue.OccurredUTC == DateTime.MinValue)
            {
                issue.OccurredUTC = DateTime.UtcNow;
            }

            mServer.SaveQualityIssue(issue);
        }
    }
}

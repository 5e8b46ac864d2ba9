/*
 * JSON body of one quality issue as posted by ObdeNoRestApiController. The enum members carry
 * fixed numbers, which Json.NET writes as numbers by default under "type", and SaveQualityIssue
 * copies the same number into TypeId. The three-argument constructor leaves file name and serial
 * null for QualityInspector's handler to fill, while the five-argument one sets them for issues
 * posted directly.
 */
using System;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Reporting
{
    public class QualityIssue
    {
        public enum QualityIssueTypes
        {
            GPS_DROPOUT = 1,
            SHORT_FILE = 2,
            LOW_VOLTAGE = 3,
            NO_START_LOG = 4,
            MULTIPLE_START_LOGS = 5,
            EMPTY_FILE = 6,
            CRC_ERRORS = 7,
            LOG_OFFSET = 8,
            SIZE_MISMATCH = 9,
            FILE_SPAN_OVER_ONE_HOUR = 10,
            IMU_DROPOUT = 11,
            TIME_TRAVEL = 12,
            CRC_ERROR = 13,
            GPS_ALT_DROP = 14
        }

        [JsonProperty("id")]
        public int Id;

        [JsonProperty("log_file_name")]
        public string LogFileName;

        [JsonProperty("obdeno_serial")]
        public string ObdeNoSerial;

        [JsonProperty("type")]
        public QualityIssueTypes Type;

        [JsonProperty("quality_issue_type_id")]
        public int TypeId;

        [JsonProperty("summary")]
        public string Summary;

        [JsonProperty("occurred_utc")]
        public DateTime OccurredUTC;

        [JsonProperty("detail")]
        public string Detail;

        /// <summary>
        /// Parameterless form, used when Json.NET builds an issue from JSON.
        /// </summary>
        public QualityIssue() { }

        public QualityIssue(QualityIssueTypes type, string summary, DateTime occurred)
        {
            Type = type;
            Summary = summary;
            OccurredUTC = occurred;
        }

        public QualityIssue(string filename, QualityIssueTypes type, string summary, string serial, DateTime occurred)
        {
            LogFileName = filename;
            Type = type;
            Summary = summary;
            ObdeNoSerial = serial;
            OccurredUTC = occurred;
        }
    }
}

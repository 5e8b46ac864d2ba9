/*
 * Talks to the fleet REST service for one device serial or vehicle number. It downloads
 * translation templates and processing details, uploads quality issues, and defines the JSON
 * shapes those replies are read into. Both constructors configure the object returned by
 * RestApi.Instance with the API key and a user name and password. Every request method then calls
 * Get or Post on that object with a URL relative to it. Processing details are read with Json.NET
 * into ProcessingInfo, whose embedded template string is then parsed a second time into a
 * TranslationTemplate.
 */
using System;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Logging;
using Calvarex.Common.REST;
using Newtonsoft.Json;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Tables;
using Calvarex.ObdeNo.Common.Utilities;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Reporting;

namespace Calvarex.ObdeNo.Common.REST
{
    public class ObdeNoRestApiController
    {
        /// <summary>
        /// Taken from the static RestApi.Instance, so any other code holding that same object also
        /// sees the key and credentials these constructors set.
        /// </summary>
        private RestApi server;

        // Test server variables
        private const bool USE_TEST_SERVER = false;
        private const string API_KEY = "YOUR_API_KEY";
        private const string API_KEY_HEADER = "X-Calbefen-API-Key";        
        private const string HOST = "www.fleet-portal.example";

        private readonly string defaultUsername = "translator";
        private readonly string defaultPassword = "YOUR_PASSWORD";


        /// <summary>
        /// Sets the key and the default credentials with the test-server flag false; the other
        /// constructor runs this first and then replaces the credentials.
        /// </summary>
        public ObdeNoRestApiController()
        {
            server = RestApi.Instance;
            server.APIKey = API_KEY;
            server.SetCredentials(defaultUsername, defaultPassword, false);
        }

        public ObdeNoRestApiController(string username, string password, bool useTestServer = false)
            :this()
        {
            // The given pair is used only when both user name and password are non-empty; if
            // either is null or empty the default pair is used instead, but the caller's
            // useTestServer choice still applies.
            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
            {
                server.SetCredentials(username, password, useTestServer);
            }
            else
            {
                server.SetCredentials(defaultUsername, defaultPassword, useTestServer);
            }
        }

        // url: obdeno/serial/template
        public TranslationTemplate FetchTemplate(string serial, out string tail, long utc = 0)
        {
            // Use current time if not specified
            if (utc == 0)
            {
                // A utc of zero means now, counted as milliseconds since the Unix epoch, so a
                // caller cannot ask for the epoch itself.
                utc = (long)(DateTime.UtcNow - new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            }

            string url = "obdeno/" + serial + "/template";
            Dictionary<string, string> headers = new Dictionary<string, string>();
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            start = start.AddMilliseconds(utc);
            // The requested time travels in a header rather than the URL, as UTC to the
            // millisecond: fourteen digits, a dot, then three millisecond digits.
            headers.Add("ObdeNo-Time", start.ToString("yyyyMMddHHmmss.fff")); 
            // There is no try/catch here, so network or parse failures reach the caller, unlike
            // FetchProcessingInfoInternal, which logs them and returns null.
            var response = server.Get(url, headers);
            var templateString = response.Response;
            // The out value comes from the ObdeNo-Vehicle-Name response header, separately from
            // the template body.
            tail = response.ResponseHeaders.Get("ObdeNo-Vehicle-Name");
            
            return TranslationTemplate.Deserialize(templateString);
        }

        /// <summary>
        /// Looks processing details up by device serial; the overload below does the same by
        /// vehicle number, and both share one time-range request.
        /// </summary>
        public ProcessingInfo FetchProcessingInfo(string serial, long startUtc, long endUtc)
        {
            return FetchProcessingInfoInternal("obdeno/" + serial + "/processing_info/", startUtc, endUtc);
        }

        public ProcessingInfo FetchProcessingInfo(int vehicle, long startUtc, long endUtc)
        {
            return FetchProcessingInfoInternal("vehicle/" + vehicle.ToString() + "/processing_info/", startUtc, endUtc);
        }


        private ProcessingInfo FetchProcessingInfoInternal(string prefix, long startUtc, long endUtc)
        {
            var startDateTime = Calvarex.Common.Utilities.DateUtil.UnixTimeStampToDateTime(startUtc);
            var endDateTime = Calvarex.Common.Utilities.DateUtil.UnixTimeStampToDateTime(endUtc);

            // Both ends are cut to the whole second, so any sub-second part is dropped; the URL
            // becomes the prefix, the start stamp, a hyphen and the end stamp, e.g.
            // obdeno/ABC/processing_info/ followed by two 14-digit stamps.
            string start = startDateTime.ToString("yyyyMMddHHmmss");
            string end = endDateTime.ToString("yyyyMMddHHmmss");
            string relativeUrl = prefix + start + "-" + end;

            // Any failure in the request, the JSON reading or the template parsing is logged and
            // turned into a null return, so callers must check for null. A body that deserializes
            // to null also lands here, through the property access below.
            try
            {
                RestApiResult result = server.Get(relativeUrl, null);

                var processingInfo = JsonConvert.DeserializeObject<ProcessingInfo>(result.Response);

                // The template is optional in the reply; when template_string is absent, Template
                // stays null.
                if(processingInfo.TemplateString != null)
                {
                    processingInfo.Template = TranslationTemplate.Deserialize(processingInfo.TemplateString);
                }

                return processingInfo;
            }
            catch (Exception e)
            {
                Logger.ErrorEx("Failed to get a list of log files for the vehicle.", e);
            }

            return null;
        }

        internal void SaveQualityIssue(QualityIssue qualityIssue)
        {
            // Copies the enum's number into TypeId, so the posted JSON carries it under both
            // "type" and "quality_issue_type_id"; failures from Post reach the caller.
            qualityIssue.TypeId = (int)qualityIssue.Type;
            server.Post("obdeno/" + qualityIssue.ObdeNoSerial + "/quality_issue", JsonConvert.SerializeObject(qualityIssue), null);
        }
    }

    /// <summary>
    /// Device block of a processing reply; only the esn is read.
    /// </summary>
    public class DeviceInfo
    {
        [JsonProperty("esn")]
        public string Esn;
    }

    /// <summary>
    /// One entry of third_party_fdm_files; field names mirror the JSON keys, and the nullable
    /// fields accept nulls in the reply.
    /// </summary>
    public class FDMFileInfo
    {
        [JsonProperty("id")]
        public int id;

        [JsonProperty("filename")]
        public string filename;

        [JsonProperty("relative_path")]
        public string relative_path;

        [JsonIgnore]
        public string ElevationPath
        {
            get
            {
                // Find the last / or \ that would indicate a folder just above this file, if there is
                // one then create the filename from everything above that, if not then just create the
                // filename based on the filename of the raw log
                var separatorIndex = relative_path.LastIndexOfAny(new char[] { '\\', '/' });
                // Keeps the folder part of relative_path and replaces the file name with filename
                // + ".teb": relative_path "a/b/x.raw" with filename "x" gives "a/b/x.teb". A
                // separator at index 0, or none at all, gives just "x.teb"; relative_path must not
                // be null.
                return (separatorIndex > 0 ? relative_path.Substring(0, separatorIndex) + "/" : "")
                    + filename + ".teb";
            }
        }

        [JsonProperty("filesize_bytes")]
        public int? filesize_bytes;

        [JsonProperty("uploaded_utc")]
        public long uploaded_utc;

        [JsonProperty("uploaded_source")]
        public string uploaded_source;

        [JsonProperty("uploaded_user_id")]
        public int? uploaded_user_id;

        [JsonProperty("uploaded_ip")]
        public string uploaded_ip;

        [JsonProperty("uploaded_server")]
        public string uploaded_server;

        [JsonProperty("vehicle_id")]
        public int vehicle_id;

        [JsonProperty("start_utc")]
        public long start_utc;

        [JsonProperty("end_utc")]
        public long end_utc;

        [JsonProperty("arinc_717_frame_count")]
        public long? arinc_717_frame_count;

        [JsonProperty("processing_server")]
        public string processing_server;

        [JsonProperty("processed_utc")]
        public long? processed_utc;

        [JsonProperty("updated_utc")]
        public long? updated_utc;

        [JsonProperty("ignore")]
        public bool ignore;
    }

    /// <summary>
    /// Reply of FetchProcessingInfo. The lists start empty, so a reply without those keys yields
    /// empty lists rather than null. Template is filled by FetchProcessingInfoInternal.
    /// </summary>
    public class ProcessingInfo
    {
        [JsonProperty("template_string")]
        public string TemplateString;

        [JsonIgnore]
        public TranslationTemplate Template;

        [JsonProperty ("vehicle")]
        public VehicleInfo Vehicle;

        [JsonProperty ("device")]
        public DeviceInfo Device;

        [JsonProperty("raw_log_files")]
        public List<RawLogInfo> RawLogFiles = new List<RawLogInfo>();

        [JsonProperty("third_party_fdm_files")]
        public List<FDMFileInfo> FDMFiles = new List<FDMFileInfo>();
    }

    /// <summary>
    /// One entry of raw_log_files; field names mirror the JSON keys.
    /// </summary>
    public class RawLogInfo
    {
        [JsonProperty("id")]
        public int id;

        [JsonProperty("filename")]
        public string filename;

        [JsonProperty("relative_path")]
        public string relative_path;

        [JsonProperty("uploaded_utc")]
        public long uploaded_utc;

        [JsonProperty("uploaded_source")]
        public string uploaded_source;

        [JsonProperty("uploaded_user_id")]
        public int uploaded_user_id;

        [JsonProperty("esn")]
        public int esn;

        [JsonProperty("device_id")]
        public int device_id;

        [JsonProperty("start_utc")]
        public long start_utc;

        [JsonProperty("end_utc")]
        public long end_utc;

        [JsonProperty("firmware_id")]
        public int firmware_id;

        [JsonProperty("config_id")]
        public int config_id;

        [JsonProperty("config_revision")]
        public int config_revision;
    }

    public class VehicleInfo
    {
        [JsonProperty("name")]
        public string Name = "";
    }
}

/*
 * Builds the right ProcessJob for a vehicle or ObdeNo serial over a time range. It fetches
 * processing info through the REST controller, then picks the job type from which kinds of log
 * file that info lists.
 */
using Calvarex.ObdeNo.Common.REST;
using System;

namespace Calvarex.ObdeNo.Common.Utilities.LibraryManagement
{
    public static class ProcessJobFactory
    {
        #region Public Methods
        public static ProcessJob CreateProcessJob(string obdenoSerial, long startUtc, long endUtc)
        {
            return CreateProcessJob(null, obdenoSerial, startUtc, endUtc);
        }

        public static ProcessJob CreateProcessJob(int vehicleId, long startUtc, long endUtc)
        {
            return CreateProcessJob(vehicleId, null, startUtc, endUtc);
        }

        public static ProcessJob CreateProcessJob(int? vehicleId, string obdenoSerial, long startUtc, long endUtc)
        {
            ProcessingInfo processingInfo;

            ObdeNoRestApiController api = new ObdeNoRestApiController();

            // When both an ID and a serial are given, the ID is used.
            if (vehicleId != null)
                processingInfo = api.FetchProcessingInfo(vehicleId.Value, startUtc, endUtc);
            else if (obdenoSerial != null)
                processingInfo = api.FetchProcessingInfo(obdenoSerial, startUtc, endUtc);
            else
                throw new InvalidOperationException("A Vehicle ID or ObdeNo Serial is required to create a ProcessJob");

            // Raw log files are checked first, so info listing both kinds yields an
            // ObdeNoProcessJob.
            if (processingInfo.RawLogFiles != null && processingInfo.RawLogFiles.Count > 0)
                return new ObdeNoProcessJob(processingInfo, startUtc, endUtc);

            if (processingInfo.FDMFiles != null && processingInfo.FDMFiles.Count > 0)
                return new ThirdPartyProcessJob(processingInfo, startUtc, endUtc);

            // Returns null when neither list has entries, so callers must check the result.
            return null;
        }
        #endregion
    }
}

/*
 * Corrects Attitude yaw values by magnetic declinations fetched in one batch from an HTTP JSON
 * service. A first pass over the logs builds one request for each Attitude entry that follows a
 * GPS log, using the most recent GPS fix's year, month, position and scaled altitude. After the
 * batch is posted, a second pass adds the returned declinations to the same entries in the same
 * order. Both passes switch on at the first IONGpsLog, which keeps responses and entries matched
 * by position. Errors are logged and not rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using Calvarex.ObdeNo.Common.REST;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;
using Calvarex.ObdeNo.Common.Utilities;
using Newtonsoft.Json;
using System.Net;

namespace Calvarex.ObdeNo.Common.Utilities
{
    public class MagneticDeclinationLookup
    {
        /// <summary>
        /// If the sextant is active and valid yaw values exist, correct those values using online lookup service.
        /// </summary>
        /// <param name="logs"></param>
        public void FixAttitudeHeading(List<ION100Log> logs)
        {
            // See if there is an attitude and valid sextant GPS in use. If so do a lookup.
            List<MagneticDeclinationReq> requestCoords = new List<MagneticDeclinationReq>();
            // Any failure before the correction loop, such as a network error or a count mismatch,
            // leaves every yaw unchanged.
            try
            {
                IONGpsLog gpsLog = null;
                foreach(ION100Log log in logs)
                {
                    // The exact type is compared, so subclasses of IONGpsLog or Attitude are never
                    // matched.
                    if(log.GetType() == typeof(IONGpsLog)) gpsLog = log as IONGpsLog;
                    if(gpsLog != null && log.GetType() == typeof(Attitude))
                    {
                        // Add a magnetic declination request
                        DateTime dt = new DateTime(1970, 1, 1).AddSeconds(gpsLog.time_tMs / 1000);
                        // Only year and month come from the GPS time, which is taken in whole
                        // seconds from the Unix epoch. Altitude is divided by 1000, so 1500 is
                        // sent as 1.5.
                        requestCoords.Add(new MagneticDeclinationReq(dt.Year, dt.Month, gpsLog.calbefen, gpsLog.longitude, gpsLog.altitude / 1000.0));
                    }
                }

                if(requestCoords.Count > 0)
                {
                    // Call ElevationServer
                    List<MagneticDeclinationResp> responseList = CallDeclinationService(requestCoords);
                    // Responses are applied by position, so the counts must agree before any yaw
                    // is changed.
                    if(responseList.Count != requestCoords.Count)
                    {
                        throw new Exception("CallDeclinationService failed to return " + requestCoords.Count + " values");
                    }
                    int responseIndex = 0;
                    // gpsSeen mirrors the first pass's non-null gpsLog, so the same Attitude
                    // entries are selected here in the same order.
                    bool gpsSeen = false;
                    for(int i = 0; i < logs.Count; i++)
                    {
                        if(logs[i].GetType() == typeof(IONGpsLog)) gpsSeen = true;
                        if(gpsSeen && logs[i].GetType() == typeof(Attitude))
                        {
                            Attitude attitude = logs[i] as Attitude;
                            // The declination is added straight to yaw, and the result is not
                            // wrapped into any range.
                            attitude.yaw += (float)responseList[responseIndex++].Declination;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.ErrorEx("FixAttitudeHeading", e);
            }
        }

        /// <summary>
        /// Posts the requests as one JSON array and expects back an array of the same length, in
        /// the same order.
        /// </summary>
        private List<MagneticDeclinationResp> CallDeclinationService(List<MagneticDeclinationReq> requestCoords)
        {
            // production server
            String host = "geo.fleetdata.example";

            host = "test6.fleetdata.example";

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create("http://" + host + "/ElevationService/get_declination");
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Accept = "application/json";
            // The request body is written and its stream closed before GetResponse is called,
            // which sends the request.
            using(var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(JsonConvert.SerializeObject(requestCoords));
            }
            List<MagneticDeclinationResp> dataReceived;
            // GetResponse throws a WebException for an error status, and that exception reaches
            // FixAttitudeHeading's catch.
            using(var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
            {
                string jsonString = streamReader.ReadToEnd();
                dataReceived = JsonConvert.DeserializeObject<List<MagneticDeclinationResp>>(jsonString);
            }
            // A response of a different length is rejected here, before the caller indexes into
            // it.
            if(dataReceived.Count != requestCoords.Count)
            {
                throw new ApplicationException("Number of coordinates returned does not equal number requested.");
            }
            return dataReceived;
        }
    }
}

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.RC6000AS;
using Calvarex.Common.NewSkyNode;
using Calvarex.Common.SkyNode;
using Calvarex.Common.SkyNodePTT;
using Calvarex.Common.Utilities;
using Calvarex.Common.Utilities.Streams;
using System;
using System.IO;

namespace Calvarex.Common
{
    /// <summary>
    /// A class to handle distinquishing between devices with different application layers, 
    /// and orienting them appropriately.
    /// </summary>
    public class CalbefenDeviceConnectionFactory
    {
        /// <summary>
        /// Probes device types in a fixed order: SkyNode, RC6000AS, ObdeNo, NewSkyNode, SkyNodePTT.
        /// Returns the first connection that answers, or null when none does.
        /// </summary>
        public static DeviceConnection GetDeviceConnection(Stream stream,
                                                            ConnectionMethods speedNegotiationMethods = null, bool canNegotiateSpeed = false)
        {
            DeviceConnection dc = null;
            bool success = false;

            // See if this is a SkyNode instance
            dc = new SkyNodeConnection(stream);
            // With speed negotiation, StreamMethods is set before negotiating so the SkyNode
            // connection can reopen the stream at another speed.
            if (canNegotiateSpeed)
            {
                dc.StreamMethods = speedNegotiationMethods;
                success = negotiateSpeed(ref dc, ref stream, speedNegotiationMethods);
                dc.StreamMethods = speedNegotiationMethods;
            }
            else
            {
                success = dc.QueryTarget();
            }
            if (success)
            {
                return dc;
            }


            // See if this is an RC6000 instance
            dc = new RC6000ASConnection(stream);
            // A constructor never yields null, so this check always passes; the QueryTarget result
            // decides.
            if (dc != null)
            {
                if (dc.QueryTarget())
                {
                    return dc;
                }
            }

            // See if this is an ObdeNo instance
            dc = new ObdeNoConnection(stream);
            if (dc != null)
            {
                if (canNegotiateSpeed)
                {
                    // negotiateSpeed may swap both dc and stream for ones reopened at low speed,
                    // so later probes use the reopened stream.
                    success = negotiateSpeed(ref dc, ref stream, speedNegotiationMethods);
                    dc.StreamMethods = speedNegotiationMethods;
                    if (success)
                    {
                        // An ObdeNo that answered must also complete high-speed negotiation, or
                        // the next device type is tried.
                        success = ((ObdeNoConnection)dc).NegotiateHighSpeed();
                    }
                    if (success)
                    {
                        return dc;
                    }
                }
                else
                {
                    if (dc.QueryTarget())
                    {
                        return dc;
                    }
                }
            }

            // See if this is a NewSkyNode instance
            dc = new NewSkyNodeConnection(stream);
            if (dc != null)
            {
                if (canNegotiateSpeed)
                {
                    success = negotiateSpeed(ref dc, ref stream, speedNegotiationMethods);
                    dc.StreamMethods = speedNegotiationMethods;
                    if (success)
                    {
                        return dc;
                    }
                }
                else
                {
                    if (dc.QueryTarget())
                    {
                        return dc;
                    }
                }
            }


            // See if this is a SkyNodePTT instance
            dc = new PTTSkyNodeConnection(stream);
            if (dc != null)
            {
                if (canNegotiateSpeed)
                {
                    success = negotiateSpeed(ref dc, ref stream, speedNegotiationMethods);
                    dc.StreamMethods = speedNegotiationMethods;
                    if (success)
                    {
                        return dc;
                    }
                }
                else
                {
                    if (dc.QueryTarget())
                    {
                        return dc;
                    }
                }
            }

            // was no connection succesful, close the stream
            if (stream != null && speedNegotiationMethods != null)
            {
                speedNegotiationMethods.CloseStream(true);
            }
            return null;
        }


        /// <summary>
        /// Tries QueryTarget at the current speed, then once at the type's slow speed. On failure
        /// it leaves a fresh Slow stream open in the ref parameter for the next probe.
        /// </summary>
        private static bool negotiateSpeed(ref DeviceConnection connection, ref Stream stream, Utilities.Streams.ConnectionMethods speedNegotiationMethods)
        {
            // Returns false when connection is null.
            if (connection == null)
            {
                return false;
            }

            try
            {
                if (connection.QueryTarget())
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Only timeouts, bare or wrapped in an AggregateException, mean "try slower". Any
                // other exception propagates to the caller.
                if ((e is TimeoutException) || (e is AggregateException && e.InnerException is TimeoutException))
                {
                    Logger.Debug("Timeout on QueryTarget", e);
                }
                else
                    throw;
            }


            // At high speed, timed out on query, so try at low speed.
            speedNegotiationMethods.CloseStream(false);
            // SkyNode, PTT and NewSkyNode reopen at SkyNodeSlow, while ObdeNo uses Slow. A
            // connection of any other type is retried on its existing, already closed stream.
            if (connection is SkyNodeConnection)
            {
                stream = speedNegotiationMethods.OpenStream(DeviceConstants.USBSpeed.SkyNodeSlow);
                connection = new SkyNodeConnection(stream);
            }
            else if (connection is ObdeNoConnection)
            {
                stream = speedNegotiationMethods.OpenStream(DeviceConstants.USBSpeed.Slow);
                connection = new ObdeNoConnection(stream);
            }
            else if (connection is PTTSkyNodeConnection)
            {
                stream = speedNegotiationMethods.OpenStream(DeviceConstants.USBSpeed.SkyNodeSlow);
                connection = new PTTSkyNodeConnection(stream);
            }
            else if (connection is NewSkyNodeConnection)
            {
                stream = speedNegotiationMethods.OpenStream(DeviceConstants.USBSpeed.SkyNodeSlow);
                connection = new NewSkyNodeConnection(stream);
            }
            try
            {
                if (connection.QueryTarget())
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                if ((e is TimeoutException) || (e is AggregateException && e.InnerException is TimeoutException))
                {
                    Logger.Debug("Timeout on QueryTarget", e);
                }
                else
                    throw;
            }

            // Close in case we can't connect
            speedNegotiationMethods.CloseStream(false);
            stream = speedNegotiationMethods.OpenStream(DeviceConstants.USBSpeed.Slow);
            return false;
        }

    }
}

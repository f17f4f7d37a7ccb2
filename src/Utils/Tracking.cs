using System;
using ROAHelper.Logger;

namespace ROAHelper.Utils
{
    /// <summary>
    /// Hands OAuth events to the application's telemetry.
    /// </summary>
    public static class Tracking
    {
        public static void TrackEvent(TrackingConstants.TrackingCode trackingCode, string info)
        {
            TrackEvent(trackingCode.ToString(), info);
        }

        /// <summary>
        /// The event is a TrackingCode name; a failure to hand it on is logged, never thrown.
        /// </summary>
        public static void TrackEvent(string trackingCode, string info)
        {
            try
            {
                ProxyToQb.TrackOAuth2Info(trackingCode + ":" + info);
            }
            catch (Exception e)
            {
                TraceMessageLocal.Error("TrackEvent " + trackingCode + " Exception: " + e.ToString());
            }
        }
    }
}

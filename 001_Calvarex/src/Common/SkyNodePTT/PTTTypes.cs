namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Device mode byte of PTT_DEVICE_MODE_GET/SET. The unit knows two modes, so PushToTransmit
    /// (the view model's other toggle position) is the telephony/data mode under another name.
    /// </summary>
    public enum PTTDeviceMode
    {
        TelephonyData = 0,
        PushToTransmit = TelephonyData,
        PushToTalk = 1
    }

    /// <summary>
    /// Status byte (0 to 6) of the talk group floor request reply. Pending makes the request
    /// operation ask again.
    /// </summary>
    public enum PTTRequestTalkGroupFloorResult
    {
        Sucess = 0,
        Pending = 1,
        Denied = 2,
        NotListening = 3,
        NotProvisioned = 4,
        NotRegistered = 5,
        Failed = 6
    }

    /// <summary>
    /// Direction byte of a talker position: eight compass points, then unknown.
    /// </summary>
    public enum CardinalDirection
    {
        DIR_N = 0,
        DIR_NE,
        DIR_E,
        DIR_SE,
        DIR_S,
        DIR_SW,
        DIR_W,
        DIR_NW,
        DIR_UNKNOWN
    }
}

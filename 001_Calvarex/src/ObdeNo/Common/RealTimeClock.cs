namespace Calvarex.ObdeNo.Common
{
    /// <summary>
    /// Real Time Clock records are the only ones that don't have 18 bytes of content.
    /// They have 22 bytes, however the first 18 are the same so the ReJ100LogReader can read them properly.
    /// </summary>
    public class RealTimeClock : ION100Log
    {
        /// <summary>
        /// Neither time field is read or written here.
        /// </summary>
        public int old_time_t;
        public int new_time_t;

        /// <summary>
        /// Do nothing constructor for serialization
        /// </summary>
        public RealTimeClock()
        { }
    }
}

/*
 * Declares enums naming the integer and boolean configuration parameters, numbered from zero, and
 * a constructor that takes one integer parameter and its new value.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode.SkyNodeOperations
{
    class ModifyConfigOperation
    {
        public enum ConfigParamInts
        {
            GPSInterval = 0,
            CONInterval,
            HeuristicsInterval,
            AltitudeThreshold,
            AltitudeExceptionThreshold,
            HDOPThreshold,
        }

        public enum ConfigParamBools
        {
            input1En = 0,
            intput2En,
            RegularTracking,
        }

        public ModifyConfigOperation(ConfigParamInts thingToChange, int value)
        {
            
        }
    }
}

/*
 * Declares ReadBackgroundLogOperation, a class with only a public parameterless constructor and no
 * state or behaviour.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;
using Newtonsoft.Json;
using Calvarex.WinCommon.SkyNode.SkyNodeOperations;

namespace Calvarex.WinCommon.SkyNode.SkyNodeOperations
{
	public class ReadBackgroundLogOperation
	{
        public ReadBackgroundLogOperation() { }
		
	}
}

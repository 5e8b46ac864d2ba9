/*
 * Defines the contract for processors that consume raw port entries and expose parsed series, plus
 * a factory that picks a processor by the runtime type of a port definition.
 */
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations.Ports;

namespace Calvarex.ObdeNo.Common.Processing {
    public abstract class PortDataProcessor {
        public abstract void HandleLog(PortDataEntry log);
        public abstract Dictionary<string, Dictionary<long, double>> GetValues();
    }

    public static class PortProcessorFactory {
        public static PortDataProcessor CreatePortProcessor(PortDefinition definition) {
            if (definition is AerodyneDefinition) {
                return new AerodyneDAU(definition as AerodyneDefinition);
            }

            if (definition is ETM1000Definition) {
                return new AKVETM1000(definition as ETM1000Definition);
            }

            // Any other definition type yields null, so callers must check the result.
            return null;
        }
    }
}

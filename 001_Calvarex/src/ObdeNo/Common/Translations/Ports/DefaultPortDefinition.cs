/*
 * A port definition with no aircraft-specific layout: it keeps its own parameter list, which
 * nothing in this class fills, and leaves it out of JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Translations.Ports
{
    public class DefaultPortDefinition : PortDefinition
    {
        public const string IDENTIFIER = "DEFAULT";
        private List<DynamicParameter> mParameters = new List<DynamicParameter>();

        public DefaultPortDefinition() : base(IDENTIFIER)
        {
        }

        [JsonIgnore]
        public override List<DynamicParameter> Parameters
        {
            get { return mParameters; }
        }
    }
}

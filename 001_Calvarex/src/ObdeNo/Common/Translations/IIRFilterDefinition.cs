/*
 * Two parameter filter settings classes: an IIR filter holding numerator and denominator
 * coefficient lists, both empty by default, and an N-pole filter with a default pole count of 5
 * and gain of 5.0. Each passes its FILTER_TYPE to the base constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class IIRFilterDefinition : ParameterFilterDefinition
	{
		public const string FILTER_TYPE = "IIR_Filter";

		[JsonProperty("numerator_coefficients")]
		public List<double> NumeratorCoefficients = new List<double>();

		[JsonProperty("denomenator_coefficients")]
		public List<double> DenominatorCoefficients = new List<double>();

		public IIRFilterDefinition() : base(FILTER_TYPE) { }
	}

	public class NPoleFilterDefinition : ParameterFilterDefinition
	{
		public const string FILTER_TYPE = "GPS_SMOOTHING";

		[JsonProperty("pole_count")]
		public int PoleCount = 5;

		[JsonProperty("gain")]
		public double Gain = 5.0;

		public NPoleFilterDefinition() : base(FILTER_TYPE) { }
	}
}

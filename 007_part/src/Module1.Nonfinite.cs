using System;

/// <summary>Complex double as the generated maths stores it: real part, then imaginary part.</summary>
internal struct creal_T
{
	public double re;
	public double im;
}

/// <summary>
/// Non-finite constants the generated maths reads, set by rt_InitInfAndNaN.
/// </summary>
internal partial class Module1
{
	internal static double rtNaN;
	internal static double rtInf;
	internal static double rtMinusInf;
	internal static float rtNaNF;
	internal static float rtInfF;
	internal static float rtMinusInfF;

	internal static double rtGetNaN() { return double.NaN; }
	internal static double rtGetInf() { return double.PositiveInfinity; }
	internal static double rtGetMinusInf() { return double.NegativeInfinity; }
	internal static float rtGetNaNF() { return float.NaN; }
	internal static float rtGetInfF() { return float.PositiveInfinity; }
	internal static float rtGetMinusInfF() { return float.NegativeInfinity; }
}

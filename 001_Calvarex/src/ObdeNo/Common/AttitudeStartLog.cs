namespace Calvarex.ObdeNo.Common
{
	/// <summary>
	/// The ADXL355 set-up a unit logs at start, in two records: the rotation matrix from sensor to
	/// aircraft axes (rows 0-1 with the filter setting, then row 2).
	/// </summary>
	public class AttitudeStartLog : ION100Log
	{
		/// <summary>
		/// Output data rate, in the order of the setting byte: 0x00 is 3.906 Hz ... 0x0A is 4000 Hz.
		/// </summary>
		public enum ADXL355Filter { Hz_3_906, Hz_7_813, Hz_15_625, Hz_31_25, Hz_62_5, Hz_125, Hz_250, Hz_500, Hz_1000, Hz_2000, Hz_4000 }

		public ADXL355Filter adxl355Filter;
		public float[,] rotationMatrix = new float[3, 3];
		public bool firstPart;
		public bool secondPart;

		public bool MatrixComplete { get { return firstPart && secondPart; } }
	}
}

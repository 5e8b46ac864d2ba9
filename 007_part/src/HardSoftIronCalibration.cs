using System;
using MathNet.Numerics.LinearAlgebra;

namespace VectorNav.Algorithms.Matlab
{
	/// <summary>
	/// The calibration entry points over Module1's maths. Matrices are 9 values, column-major; a
	/// DCM rotates navigation-frame vectors into the body frame (yaw, pitch, roll in radians).
	/// </summary>
	public static class HardSoftIronCalibration
	{
		/// <summary>Rotation about the vertical between two good points.</summary>
		const double GOOD_POINT_SPACING_RAD = 5.0 * Math.PI / 180.0;

		public static void Init()
		{
			Module1.TorteDexAlgorithms_initialize();
		}

		public static void Terminate()
		{
			Module1.TorteDexAlgorithms_terminate();
		}

		public static unsafe void YPRToDCM(double[] ypr, ref double[] dcm)
		{
			double* c = stackalloc double[3];
			double* s = stackalloc double[3];
			for (int i = 0; i < 3; i++)
			{
				c[i] = s[i] = ypr[i] * (180.0 / Math.PI);
				Module1.xzhseqr(c + i);      // cosd
				Module1.rt_atand_snf(s + i); // sind
			}
			// c/s [0] yaw, [1] pitch, [2] roll; dcm[row + 3 * column].
			dcm[0] = c[1] * c[0];
			dcm[1] = s[2] * s[1] * c[0] - c[2] * s[0];
			dcm[2] = c[2] * s[1] * c[0] + s[2] * s[0];
			dcm[3] = c[1] * s[0];
			dcm[4] = s[2] * s[1] * s[0] + c[2] * c[0];
			dcm[5] = c[2] * s[1] * s[0] - s[2] * c[0];
			dcm[6] = -s[1];
			dcm[7] = s[2] * c[1];
			dcm[8] = c[2] * c[1];
		}

		public static unsafe void DCMToYPR(double[] dcm, ref double[] ypr)
		{
			fixed (double* d = dcm, y = ypr)
			{
				Module1.VNMATH_convertDcmToYpr(d, y);
			}
		}

		/// <summary>c = a * b, all 3x3.</summary>
		public static void MultiplyMM(double[] a, double[] b, ref double[] c)
		{
			Multiply(a, b, c, 3);
		}

		/// <summary>r = m * v.</summary>
		public static void MultiplyMV(double[] m, double[] v, ref double[] r)
		{
			Multiply(m, v, r, 1);
		}

		static unsafe void Multiply(double[] a, double[] b, double[] c, int columns)
		{
			int* sizes = stackalloc int[] { 3, columns };
			fixed (double* pa = a, pb = b, pc = c)
			{
				Module1.xzgemm(columns, pa, pb, sizes, pc, sizes);
			}
		}

		/// <summary>
		/// Decides whether a sample (mag, accel, rates in rad/s) is a good point: the first one is,
		/// then one each time the unit has turned GOOD_POINT_SPACING_RAD about the vertical.
		/// gravity is the low-passed accel (time constant about one second) that gives the
		/// vertical; deltaTheta is the turn since the last good point. Both carry over between calls.
		/// </summary>
		public static unsafe bool Hsi2DDataCollection(double[] meas, double[] ypr, int goodPointCount, ref double[] gravity, ref double deltaTheta, int rate)
		{
			double* g = stackalloc double[3];
			bool first = gravity[0] == 0 && gravity[1] == 0 && gravity[2] == 0;
			for (int i = 0; i < 3; i++)
			{
				gravity[i] = first ? meas[3 + i] : gravity[i] + (meas[3 + i] - gravity[i]) / rate;
				g[i] = gravity[i];
			}
			double norm = Module1.xnrm2(g);
			if (norm > 0)
			{
				deltaTheta += (meas[6] * g[0] + meas[7] * g[1] + meas[8] * g[2]) / norm / rate;
			}
			if (goodPointCount == 0 || Math.Abs(deltaTheta) >= GOOD_POINT_SPACING_RAD)
			{
				deltaTheta = 0;
				return true;
			}
			return false;
		}

		/// <summary>
		/// 2-D hard/soft-iron solution from n good points (mag as x, y, z blocks of n): fits an
		/// ellipse to the horizontal (x, y) readings, returns its centre as the offset and the
		/// symmetric, area-keeping matrix that maps it onto a circle, so that matrix * (mag - offset)
		/// lies on a circle. z is left as measured (matrix row and column 2 are identity, offset 0).
		/// A fit that is not an ellipse gives NaN. ypr, calbefen and longitude are not needed here.
		/// </summary>
		public static unsafe void Hsi2DComputeHsi(double[] mag, double[] ypr, int n, double calbefen, double longitude, ref double[] cMatrix, ref double[] vector)
		{
			double* centre = stackalloc double[3];
			int* sizes = stackalloc int[] { n, 3 };
			fixed (double* m = mag)
			{
				Module1.mean(m, sizes, centre);
			}
			double cx = centre[0], cy = centre[1];

			// a x^2 + b x y + c y^2 + d x + e y = 1 around the mean, by least squares.
			var design = Matrix<double>.Build.Dense(n, 5, (i, j) =>
			{
				double x = mag[i] - cx, y = mag[n + i] - cy;
				switch (j)
				{
					case 0: return x * x;
					case 1: return x * y;
					case 2: return y * y;
					case 3: return x;
					default: return y;
				}
			});
			var p = design.QR().Solve(Vector<double>.Build.Dense(n, 1.0));
			double a = p[0], b = p[1], c = p[2];

			// The ellipse's centre solves [2a b; b 2c] * x0 = -[d e].
			double* A = stackalloc double[] { 2 * a, b, b, 2 * c };
			double* B = stackalloc double[] { -p[3], -p[4] };
			double* x0 = stackalloc double[2];
			Module1.xgetrs(A, B, x0);

			// (x - x0)' Q (x - x0) = 1 with Q = [a b/2; b/2 c] / k; the matrix is sqrt(Q) / det(Q)^(1/4).
			double k = 1 + a * x0[0] * x0[0] + b * x0[0] * x0[1] + c * x0[1] * x0[1];
			double q00 = a / k, q01 = b / 2 / k, q11 = c / k;
			double det = q00 * q11 - q01 * q01, trace = q00 + q11;
			double s = Math.Sqrt(det);
			double scale = (det > 0 && trace > 0) ? 1 / (Math.Sqrt(trace + 2 * s) * Math.Sqrt(s)) : double.NaN;

			Array.Clear(cMatrix, 0, 9);
			cMatrix[0] = (q00 + s) * scale;
			cMatrix[1] = cMatrix[3] = q01 * scale;
			cMatrix[4] = (q11 + s) * scale;
			cMatrix[8] = 1;
			vector[0] = cx + x0[0];
			vector[1] = cy + x0[1];
			vector[2] = 0;
		}
	}
}

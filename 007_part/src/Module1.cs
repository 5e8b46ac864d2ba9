/*
 * Combines two groups of static helpers: numeric routines on raw double pointers, and module-load
 * support that starts, counts and tears down the runtime per app domain and per process. The
 * numeric routines cover 3-vector norms, Givens rotations, complex square roots, sine and cosine
 * in degrees with exact quadrant reduction, 2×2 solves, a 1000-point linspace, column means and a
 * yaw/pitch/roll extraction. They share cached NaN and infinity values, so
 * TorteDexAlgorithms_initialize must run before any routine that returns or compares against them.
 * On the load side, Initialize counts the default domain and runs initialization, and the handler
 * hooked by RegisterUnloadEvents later runs app-domain callbacks and, for the last domain, process
 * exit. Failure messages travel through a GC handle kept in the LanguageSupport/GcRoot block, so
 * each stage stores its message before doing work that can fail.
 */
using CrtImplementationDetails;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
	/// <summary>
	/// Set to 1 by the first _exit(object, EventArgs) call that gets through; the
	/// Interlocked.Exchange there makes the unload work run at most once. FixedAddressValueType
	/// keeps each of these statics at one address for its lifetime, so native code can hold
	/// pointers to them.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitialized;

	[FixedAddressValueType]
	internal static Progress.State initializedVtables;

	[FixedAddressValueType]
	internal static bool isDefaultDomain;

	[FixedAddressValueType]
	internal static Progress.State initializedNative;

	/// <summary>
	/// Must be nonzero for _exit(object, EventArgs) to do any unload work; ClearInitialized resets
	/// it to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int initialized;

	[FixedAddressValueType]
	internal static Progress.State initializedPerProcess;

	[FixedAddressValueType]
	internal static Progress.State initializedPerAppDomain;

	/// <summary>
	/// Capacity recorded for the app-domain exit list; _initatexit_app_domain sets it to 32 when it
	/// allocates the list.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Start and end of the app-domain exit list, stored in EncodePointer form. Begin equal to end
	/// means the list is empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value for the domain object. _getDomain turns it back into a handle, and
	/// _setDomain clears it before allocating a new one.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* db;

	/// <summary>
	/// Reference count for the domain object: _freeDomain increments it, and _clearDomain
	/// decrements it and deletes the object when it reaches 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int dc;

	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* DecodePointer(void* Ptr);

	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	public static extern unsafe void* EncodePointer(void* Ptr);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	[DllImport("MSVCR100.dll", EntryPoint = "_amsg_exit", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll", EntryPoint = "Sleep", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void Sleep(uint p0);

	[DllImport("MSVCR100.dll", EntryPoint = "_cexit", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _cexit();

	[DllImport("MSVCR100.dll", EntryPoint = "__FrameUnwindFilter", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	/// <summary>
	/// Caches NaN, ±infinity and their float forms from the rtGet helpers into statics, which
	/// rtIsInf and the special-case branches below compare against or return. realSize is not read
	/// here.
	/// </summary>
	internal static void rt_InitInfAndNaN(uint realSize)
	{
		rtNaN = rtGetNaN();
		rtNaNF = rtGetNaNF();
		rtInf = rtGetInf();
		rtInfF = rtGetInfF();
		rtMinusInf = rtGetMinusInf();
		rtMinusInfF = rtGetMinusInfF();
		return;
	}

	internal static byte rtIsInf(double value)
	{
		// Compares against the cached infinities, so the result is only meaningful after
		// rt_InitInfAndNaN has run.
		return (byte)((value == rtInf || value == rtMinusInf) ? 1 : 0);
	}

	internal static byte rtIsNaN(double value)
	{
		// NaN is the only double that is not equal to itself, so this test needs no cached value.
		return (byte)((value != value) ? 1 : 0);
	}

	/// <summary>
	/// Computes C = A·B column-major, where A is 3×3 and B and C hold n columns of 3 values each.
	/// num is the offset of the last column (3n−3); for n = 1 it is 0 and a single column is
	/// processed. C is zeroed first because the loop below only accumulates into it.
	/// </summary>
	internal static unsafe void xzgemm(int n, double *A, double *B_data, int *B_sizes, double *C_data, int *C_sizes)
	{
		if (n != 0)
		{
			int num = n * 3 - 3;
			if (0 <= num)
			{
				for (int cr = 0; cr <= num; cr += 3)
				{
					for (int ic = cr; ic < cr + 3; ic++)
					{
						C_data[ic] = 0.0;
					}
				}
			}
			int num5 = 0;
			if (0 <= num)
			{
				do
				{
					for (int j = 0; j < 3; j++)
					{
						double b = B_data[num5 + j];
						// Zero entries of B are skipped, so their column of A contributes nothing
						// to C.
						if (b != 0.0)
						{
							for (int i = 0; i < 3; i++)
							{
								C_data[num5 + i] += A[3 * j + i] * b;
							}
						}
					}
					num5 += 3;
				}
				while (num5 <= num);
			}
		}
	}

	/// <summary>
	/// Euclidean norm of n consecutive elements starting at the 1-based index ix0. n &lt; 1 gives
	/// 0, and n = 1 gives the absolute value. For larger n it keeps a running scale (largest
	/// magnitude so far, starting at the smallest normal double) and a sum of squares relative to
	/// that scale, so neither overflows nor underflows. The result is scale·sqrt(sum).
	/// </summary>
	internal static unsafe double b_xnrm2(int n, double *x, int ix0)
	{
		double result = 0.0;
		if (n >= 1)
		{
			if (n == 1)
			{
				result = Math.Abs(x[ix0 - 1]);
			}
			else
			{
				double num = 2.2250738585072014E-308;
				int num2 = ix0 + n - 1;
				if (ix0 <= num2)
				{
					double* ptr = x + (ix0 - 1);
					for (int i = num2 - ix0 + 1; i > 0; i--)
					{
						double num3 = Math.Abs(*ptr);
						// When a new largest magnitude appears, the old sum is rescaled by
						// (oldScale/newScale)² and 1 is added for the new element itself.
						if (num3 > num)
						{
							double num4 = num / num3;
							result = num4 * result * num4 + 1.0;
							num = num3;
						}
						else
						{
							double num4 = num3 / num;
							result = num4 * num4 + result;
						}
						ptr += 1;
					}
				}
				result = Math.Sqrt(result) * num;
			}
		}
		return result;
	}

	/// <summary>
	/// 2-norm of exactly three consecutive doubles, using the same scale-and-sum update as b_xnrm2
	/// unrolled. Example (3, 4, 0): scale 3 and sum 1; then 4 &gt; 3 gives sum (3/4)²·1 + 1 =
	/// 1.5625 and scale 4; 0 adds nothing; the result is 4·sqrt(1.5625) = 5.
	/// </summary>
	internal static unsafe double xnrm2(double *x)
	{
		double num = 2.2250738585072014E-308;
		double num2 = Math.Abs(*x);
		double result;
		// Seeds the scale with the first magnitude if it exceeds the smallest normal double (sum
		// 1). Otherwise it keeps that tiny scale and stores (|x0|/scale)², multiplying by
		// 4.49e307, which is the reciprocal of the smallest normal double.
		if (num2 > 2.2250738585072014E-308)
		{
			double num3 = 2.2250738585072014E-308 / num2;
			result = num3 * 0.0 * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 * 4.4942328371557893E+307;
			result = num3 * num3 + 0.0;
		}
		num2 = Math.Abs(*(double*)((nint)x + 8));
		if (num2 > num)
		{
			double num3 = num / num2;
			result = num3 * result * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 / num;
			result = num3 * num3 + result;
		}
		num2 = Math.Abs(*(double*)((nint)x + 16));
		if (num2 > num)
		{
			double num3 = num / num2;
			result = num3 * result * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 / num;
			result = num3 * num3 + result;
		}
		return Math.Sqrt(result) * num;
	}

	/// <summary>
	/// Squares three complex values element-wise. Each element is 16 bytes (real, then imaginary),
	/// and (re + im·i)² = (re² − im²) + 2·re·im·i.
	/// </summary>
	internal static unsafe void b_power(creal_T *a, creal_T *y)
	{
		double num = *(double*)a;
		double num2 = *(double*)((nint)a + 8);
		*(double*)y = num * num - num2 * num2;
		double num3 = *(double*)a * *(double*)((nint)a + 8);
		*(double*)((nint)y + 8) = num3 + num3;
		double num4 = *(double*)((nint)a + 16);
		double num5 = *(double*)((nint)a + 24);
		*(double*)((nint)y + 16) = num4 * num4 - num5 * num5;
		double num6 = *(double*)((nint)a + 24) * *(double*)((nint)a + 16);
		*(double*)((nint)y + 24) = num6 + num6;
		double num7 = *(double*)((nint)a + 32);
		double num8 = *(double*)((nint)a + 40);
		*(double*)((nint)y + 32) = num7 * num7 - num8 * num8;
		double num9 = *(double*)((nint)a + 32) * *(double*)((nint)a + 40);
		*(double*)((nint)y + 40) = num9 + num9;
	}

	/// <summary>
	/// Complex square root of one element, in place. num6 becomes the real part and num the
	/// imaginary part, and both are written back at the end.
	/// </summary>
	internal static unsafe void sqrt(creal_T *x)
	{
		double num6;
		double num;
		// Purely real input: a negative value gives a purely imaginary root, for example −4 → 0 +
		// 2i.
		if (*(double*)((nint)x + 8) == 0.0)
		{
			num = *(double*)x;
			if (num < 0.0)
			{
				num6 = 0.0;
				num = Math.Sqrt(Math.Abs(num));
			}
			else
			{
				num6 = Math.Sqrt(num);
				num = 0.0;
			}
		}
		else if (*(double*)x == 0.0)
		{
			if (*(double*)((nint)x + 8) < 0.0)
			{
				num6 = Math.Sqrt(*(double*)((nint)x + 8) * -0.5);
				num = -num6;
			}
			else
			{
				num6 = Math.Sqrt(*(double*)((nint)x + 8) * 0.5);
				num = num6;
			}
		}
		else if (rtIsNaN(*(double*)x) == 0 && rtIsNaN(*(double*)((nint)x + 8)) == 0)
		{
			if (rtIsInf(*(double*)((nint)x + 8)) != 0)
			{
				num6 = rtInf;
				num = *(double*)((nint)x + 8);
			}
			else if (rtIsInf(*(double*)x) != 0)
			{
				if (*(double*)x < 0.0)
				{
					num6 = 0.0;
					num = rtInf;
				}
				else
				{
					num6 = rtInf;
					num = 0.0;
				}
			}
			else
			{
				// General finite case: first the modulus |z| = hypot(|re|, |im|) is formed by
				// dividing by the larger part, then the real root is sqrt((|re| + |z|)/2). Example
				// 3 + 4i: ratio 0.75, |z| = 4·sqrt(1.5625) = 5, real part sqrt(4) = 2.
				double num2 = Math.Abs(*(double*)x);
				num6 = Math.Abs(*(double*)((nint)x + 8));
				if (num2 <= 4.4942328371557893E+307 && num6 <= 4.4942328371557893E+307)
				{
					if (num2 < num6)
					{
						double num3 = num2 / num6;
						num6 = Math.Sqrt(num3 * num3 + 1.0) * num6;
					}
					else if (num2 > num6)
					{
						double num3 = num6 / num2;
						num6 = Math.Sqrt(num3 * num3 + 1.0) * num2;
					}
					else if (rtIsNaN(num6) == 0)
					{
						num6 = num2 * 1.4142135623730951;
					}
					num6 = Math.Sqrt((num2 + num6) * 0.5);
				}
				else
				{
					// Parts above 4.49e307 are halved first so that |re| + |z| cannot overflow.
					// sqrt(a/b + 1)·sqrt(b) equals sqrt(a + b) without ever forming that sum.
					num2 *= 0.5;
					num6 *= 0.5;
					if (num2 < num6)
					{
						double num3 = num2 / num6;
						num6 = Math.Sqrt(num3 * num3 + 1.0) * num6;
					}
					else if (num2 > num6)
					{
						double num3 = num6 / num2;
						num6 = Math.Sqrt(num3 * num3 + 1.0) * num2;
					}
					else if (rtIsNaN(num6) == 0)
					{
						num6 = num2 * 1.4142135623730951;
					}
					num6 = ((num6 > num2) ? (Math.Sqrt(num2 / num6 + 1.0) * Math.Sqrt(num6)) : (Math.Sqrt(num6) * 1.4142135623730951));
				}
				// For positive real input the imaginary part is im/(2·realRoot), which gives 1 for
				// 3 + 4i. Otherwise the computed root becomes the imaginary magnitude with im's
				// sign, and the real part is derived as im/(2·that), so the root stays in the
				// right half-plane.
				if (*(double*)x > 0.0)
				{
					num = *(double*)((nint)x + 8) / num6 * 0.5;
				}
				else
				{
					num2 = *(double*)((nint)x + 8);
					num = ((num2 < 0.0) ? (-num6) : num6);
					num6 = num2 / num * 0.5;
				}
			}
		}
		else
		{
			num6 = rtNaN;
			num = rtNaN;
		}
		*(double*)x = num6;
		*(double*)((nint)x + 8) = num;
	}

	/// <summary>
	/// Hypotenuse of two consecutive doubles, computed with the same overflow-safe scaled sum of
	/// squares as xnrm2 but over two elements.
	/// </summary>
	internal static unsafe double xdlapy2(double *x)
	{
		double num = 2.2250738585072014E-308;
		double num2 = Math.Abs(*x);
		double result;
		if (num2 > 2.2250738585072014E-308)
		{
			double num3 = 2.2250738585072014E-308 / num2;
			result = num3 * 0.0 * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 * 4.4942328371557893E+307;
			result = num3 * num3 + 0.0;
		}
		num2 = Math.Abs(*(double*)((nint)x + 8));
		if (num2 > num)
		{
			double num3 = num / num2;
			result = num3 * result * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 / num;
			result = num3 * num3 + result;
		}
		return Math.Sqrt(result) * num;
	}

	/// <summary>
	/// Takes the real square root of each of the first x_sizes[0] elements in place. A count of 0
	/// or less leaves the data untouched.
	/// </summary>
	internal static unsafe void b_sqrt(double *x_data, int *x_sizes)
	{
		int num = 0;
		if (0 <= *(int*)x_sizes - 1)
		{
			do
			{
				x_data[num] = Math.Sqrt(x_data[num]);
				num++;
			}
			while (num <= *(int*)x_sizes - 1);
		}
	}

	/// <summary>
	/// Replaces x with the cosine of x degrees. It first reduces x exactly: n = round(x/90) and r =
	/// x − 90n lies in [−45, 45], so the radian conversion never sees a large argument.
	/// </summary>
	internal static unsafe void xzhseqr(double* x)
	{
		double num = *(double*)(nint)x;
		double num2 = num / 90.0;
		// 2^52: beyond this every double is already an integer, so no rounding is needed. The
		// rounding below sends halves away from zero.
		if (Math.Abs(num2) <= 4.503599627370496E+15)
		{
			if (num2 >= 0.5)
			{
				num2 = Math.Floor(num2 + 0.5);
			}
			else if (num2 > -0.5)
			{
				num2 = -0.0;
			}
			else
			{
				num2 = Math.Ceiling(num2 - 0.5);
			}
		}
		*(double*)x = num - num2 * 90.0;
		// n mod 4, using floor so the quadrant is in 0..3 even for negative n, then snapped to an
		// integer.
		double num3 = num2 - Math.Floor(num2 * 0.25) * 4.0;
		if (Math.Abs(num3) <= 4.503599627370496E+15)
		{
			if (num3 >= 0.5)
			{
				num3 = Math.Floor(num3 + 0.5);
			}
			else if (num3 > -0.5)
			{
				num3 = 0.0;
			}
			else
			{
				num3 = Math.Ceiling(num3 - 0.5);
			}
		}
		// The quadrant picks the identity: 0 → cos r, 1 → −sin r, 2 → −cos r, 3 → sin r. Example x
		// = 180: n = 2, r = 0, quadrant 2, result −1.
		if (num3 < 2.0)
		{
			if (num3 < 1.0)
			{
				*(double*)(nint)x = Math.Cos(*(double*)(nint)x * 0.017453292519943295);
			}
			else
			{
				*(double*)(nint)x = -Math.Sin(*(double*)(nint)x * 0.017453292519943295);
			}
		}
		else if (num3 < 3.0)
		{
			*(double*)(nint)x = -Math.Cos(*(double*)(nint)x * 0.017453292519943295);
		}
		else
		{
			*(double*)(nint)x = Math.Sin(*(double*)(nint)x * 0.017453292519943295);
		}
	}

	/// <summary>
	/// Writes c = a × b for 3-vectors. c is written component by component while a and b are still
	/// being read, so c must not share memory with a or b.
	/// </summary>
	internal static unsafe void cross(double *a, double *b, double *c)
	{
		*(double*)(nint)c = *(double*)((nint)b + 16) * *(double*)((nint)a + 8) - *(double*)((nint)a + 16) * *(double*)((nint)b + 8);
		*(double*)((nint)c + 8) = *(double*)((nint)a + 16) * *(double*)(nint)b - *(double*)(nint)a * *(double*)((nint)b + 16);
		*(double*)((nint)c + 16) = *(double*)(nint)a * *(double*)((nint)b + 8) - *(double*)(nint)b * *(double*)((nint)a + 8);
	}

	/// <summary>
	/// Integer division rounded toward negative infinity. Division by zero returns int.MaxValue, or
	/// int.MinValue when the numerator is negative.
	/// </summary>
	internal static int div_s32_floor(int numerator, int denominator)
	{
		if (denominator == 0)
		{
			int i = int.MaxValue;
			if (numerator < 0)
			{
				i = ~i;
			}
			return i;
		}
		int num;
		if (numerator >= 0)
		{
			num = numerator;
		}
		else
		{
			num = -numerator;
		}
		int num2;
		if (denominator >= 0)
		{
			num2 = denominator;
		}
		else
		{
			num2 = -denominator;
		}
		bool flag = numerator < 0;
		int num3 = (denominator < 0) ? 1 : 0;
		// Uses unsigned magnitudes. Negating int.MinValue stays int.MinValue, and as uint that is
		// 2^31, the correct magnitude.
		uint num4 = (uint)num / (uint)num2;
		int result;
		// With opposite signs, a nonzero remainder bumps the magnitude up before negating. Example
		// −7/2: 7/2 = 3 remainder 1, so 4, giving −4 = floor(−3.5). With equal signs truncation
		// already equals floor.
		if ((flag ? 1 : 0) != num3)
		{
			if ((uint)num % (uint)num2 > 0u)
			{
				num4 += 1u;
			}
			result = -(int)num4;
		}
		else
		{
			result = (int)num4;
		}
		return result;
	}

	/// <summary>
	/// Same algorithm as b_xnrm2: the scaled 2-norm of n elements starting at the 1-based index
	/// ix0.
	/// </summary>
	internal static unsafe double c_xnrm2(int n, double *x, int ix0)
	{
		double result = 0.0;
		if (n >= 1)
		{
			if (n == 1)
			{
				result = Math.Abs(x[ix0 - 1]);
			}
			else
			{
				double num = 2.2250738585072014E-308;
				int num2 = ix0 + n - 1;
				if (ix0 <= num2)
				{
					double* ptr = x + (ix0 - 1);
					for (int i = num2 - ix0 + 1; i > 0; i--)
					{
						double num3 = Math.Abs(*ptr);
						if (num3 > num)
						{
							double num4 = num / num3;
							result = num4 * result * num4 + 1.0;
							num = num3;
						}
						else
						{
							double num4 = num3 / num;
							result = num4 * num4 + result;
						}
						ptr += 1;
					}
				}
				result = Math.Sqrt(result) * num;
			}
		}
		return result;
	}

	/// <summary>
	/// Applies a plane rotation to two runs of three doubles starting at the 1-based indices ix0
	/// and iy0: x' = c·x + s·y and y' = c·y − s·x. Each pair is read before either slot is written,
	/// so the update is correct in place.
	/// </summary>
	internal static unsafe void xaxpy(double *x, int ix0, int iy0, double c, double s)
	{
		double num = *(double*)((ulong)(ix0 - 1) * 8u + (ulong)x);
		double num2 = num * c;
		double num3 = *(double*)((ulong)(iy0 - 1) * 8u + (ulong)x);
		double num4 = num3 * s;
		*(double*)((ulong)(iy0 - 1) * 8u + (ulong)x) = num3 * c - num * s;
		*(double*)((ulong)(ix0 - 1) * 8u + (ulong)x) = num4 + num2;
		num = *(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 8UL);
		num2 = num * c;
		num3 = *(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 8UL);
		num4 = num3 * s;
		*(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 8UL) = num3 * c - num * s;
		*(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 8UL) = num4 + num2;
		num = *(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 16UL);
		num2 = num * c;
		num3 = *(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 16UL);
		num4 = num3 * s;
		*(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 16UL) = num3 * c - num * s;
		*(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 16UL) = num4 + num2;
	}

	/// <summary>
	/// Builds a Givens rotation from (a, b) and writes c and s. a is overwritten with r, where r
	/// has the sign of whichever input is larger in magnitude, and b with the reconstruction value
	/// z. Example a = 3, b = 4: scale 7, r = 5 (sign of b), c = 0.6, s = 0.8, and because |a| ≤
	/// |b|, z = 1/0.6.
	/// </summary>
	internal static unsafe void b_xrotg(double *a, double *b, double *c, double *s)
	{
		double num = *b;
		double num2 = num;
		double num3 = *a;
		double num4 = Math.Abs(num3);
		double num5 = Math.Abs(num);
		if (num4 > num5)
		{
			num2 = num3;
		}
		double num6 = num5 + num4;
		double num7;
		double num8;
		// Both inputs zero: the identity rotation, with r and z both 0.
		if (num6 == 0.0)
		{
			*s = 0.0;
			*c = 1.0;
			num3 = 0.0;
			num7 = 0.0;
		}
		else
		{
			// Dividing by |a| + |b| before squaring keeps the hypotenuse from overflowing or
			// underflowing.
			num3 = num4 / num6;
			double num9 = num5 / num6;
			num3 = Math.Sqrt(num9 * num9 + num3 * num3) * num6;
			if (num2 < 0.0)
			{
				num3 = -num3;
			}
			*c = *a / num3;
			double num10 = *b / num3;
			*s = num10;
			if (num4 > num5)
			{
				num7 = num10;
			}
			else
			{
				num8 = *c;
				// If c is 0, z is set to 1.
				num7 = ((num8 != 0.0) ? (1.0 / num8) : 1.0);
			}
		}
		num8 = num3;
		*a = num8;
		*b = num7;
	}

	/// <summary>
	/// Swaps two runs of three consecutive doubles starting at the 1-based indices ix0 and iy0.
	/// </summary>
	internal static unsafe void b_xswap(double *x, int ix0, int iy0)
	{
		double num = *(double*)((ulong)(ix0 - 1) * 8u + (ulong)x);
		*(double*)((ulong)(ix0 - 1) * 8u + (ulong)x) = *(double*)((ulong)(iy0 - 1) * 8u + (ulong)x);
		*(double*)((ulong)(iy0 - 1) * 8u + (ulong)x) = num;
		num = *(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 8UL);
		*(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 8UL) = *(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 8UL);
		*(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 8UL) = num;
		num = *(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 16UL);
		*(double*)((ulong)(ix0 - 1) * 8u + (ulong)x + 16UL) = *(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 16UL);
		*(double*)((ulong)(iy0 - 1) * 8u + (ulong)x + 16UL) = num;
	}

	/// <summary>
	/// Fills y with exactly 1000 evenly spaced points: y[0] = d1 and y[999] = d2 (offset 7992 =
	/// 999·8). Only the 998 interior points are computed. Example d1 = 0, d2 = 999: y[k] = k.
	/// </summary>
	internal static unsafe void linspace(double d1, double d2, double *y)
	{
		*(double*)((nint)y + 7992) = d2;
		*(double*)y = d1;
		int num = (d1 < 0.0) ? 1 : 0;
		int num2 = (d2 < 0.0) ? 1 : 0;
		int i;
		// Above half of double.MaxValue, d2 − d1 could overflow, so each endpoint is divided by
		// 999 separately and combined per point.
		if ((num != num2 && Math.Abs(d1) > 8.988465674311579E+307) || Math.Abs(d2) > 8.988465674311579E+307)
		{
			double num3 = d1 / 999.0;
			double num4 = d2 / 999.0;
			i = 0;
			double* ptr = (double*)((nint)y + 8);
			do
			{
				double num5 = i + 1;
				*ptr = num5 * num4 + d1 - num5 * num3;
				i++;
				ptr += 1;
			}
			while (i < 998);
		}
		else
		{
			double num3 = (d2 - d1) / 999.0;
			i = 0;
			double* ptr2 = (double*)((nint)y + 8);
			do
			{
				*ptr2 = (i + 1) * num3 + d1;
				i++;
				ptr2 += 1;
			}
			while (i < 998);
		}
	}

	/// <summary>
	/// Treats x as a column-major matrix with x_sizes[0] rows and three columns, and writes the
	/// three column means to y. Example with 2 rows {1,3 | 2,4 | 5,7}: the sums 4, 6, 12 give 2, 3,
	/// 6.
	/// </summary>
	internal static unsafe void mean(double *x_data, int *x_sizes, double *y)
	{
		// With zero rows the sums are set to 0, but the division below still runs, so each mean
		// becomes 0/0, which is NaN.
		if (*(int*)x_sizes == 0)
		{
			*(double*)y = 0.0;
			*(double*)((nint)y + 8) = 0.0;
			*(double*)((nint)y + 16) = 0.0;
		}
		else
		{
			int i = -1;
			int num = 0;
			while (true)
			{
				// i runs through the contiguous data across columns and is not reset per column,
				// which is why it starts at −1 and is advanced before each read.
				i++;
				double num2 = x_data[i];
				int num3 = *(int*)x_sizes;
				if (2 <= num3)
				{
					uint num4 = (uint)(num3 - 1);
					do
					{
						i++;
						num2 = x_data[i] + num2;
						num4 -= 1u;
					}
					while (num4 > 0u);
				}
				y[num] = num2;
				num++;
				if (num > 2)
				{
					break;
				}
			}
		}
		*(double*)(nint)y /= *(int*)x_sizes;
		*(double*)((nint)y + 8) /= *(int*)x_sizes;
		*(double*)((nint)y + 16) /= *(int*)x_sizes;
	}

	/// <summary>
	/// Solves the 2×2 system A·Y = B, with A column-major, by Gaussian elimination with partial
	/// pivoting on the first column. Example A = {2,4,1,3}, B = {3,7}: the pivot is row 1, the
	/// multiplier 0.5, y1 = (3 − 3.5)/(1 − 1.5) = 1 and y0 = (7 − 3)/4 = 1. A singular A leads to
	/// division by zero.
	/// </summary>
	internal static unsafe void xgetrs(double *A, double *B, double *Y)
	{
		int num;
		int num2;
		if (Math.Abs(A[1]) > Math.Abs(A[0]))
		{
			num = 1;
			num2 = 0;
		}
		else
		{
			num = 0;
			num2 = 1;
		}
		double num3 = A[num2] / A[num];
		double num4 = (B[num2] - B[num] * num3) / (A[num2 + 2] - A[num + 2] * num3);
		Y[1] = num4;
		Y[0] = (B[num] - A[num + 2] * num4) / A[num];
	}

	/// <summary>
	/// Exact 64-bit signed product of two 32-bit ints, returned as high and low 32-bit words. The
	/// magnitudes are split into 16-bit halves, the four partial products are summed, and carries
	/// are tracked by hand. Example 65536·65536: only the high-high product is 1, so hi = 1 and lo
	/// = 0, which is 2^32.
	/// </summary>
	internal static unsafe void b_xmulx2(int in0, int in1, uint *ptrOutBitsHi, uint *ptrOutBitsLo)
	{
		int num;
		if (in0 < 0)
		{
			num = -in0;
		}
		else
		{
			num = in0;
		}
		int num2;
		if (in1 < 0)
		{
			num2 = -in1;
		}
		else
		{
			num2 = in1;
		}
		// The result is negative only when both inputs are nonzero and their signs differ.
		int num3 = (in0 != 0 && in1 != 0 && (in0 > 0) != (in1 > 0)) ? 1 : 0;
		int num5 = num >>> 16;
		int num6 = num & 65535;
		int num7 = num2 >>> 16;
		int num8 = num2 & 65535;
		uint num9 = (uint)(num7 * num5);
		uint num10 = (uint)(num8 * num5);
		uint num11 = (uint)(num7 * num6);
		uint num12 = (uint)(num8 * num6);
		uint num14 = num11 * 65536u + num12;
		// An unsigned sum smaller than one of its addends means it wrapped, so num13 counts the
		// carries into the high word.
		int num13 = (num14 < num12) ? 1 : 0;
		uint num16 = num14;
		num14 = num10 * 65536u + num14;
		if (num14 < num16)
		{
			num13++;
		}
		num9 = (num10 >> 16) + ((uint)num13 + (num11 >> 16)) + num9;
		// Two's-complement negation across both words: invert both, add 1 to the low word, and
		// carry into the high word when the low word wraps to 0.
		if (num3 != 0)
		{
			num9 = ~num9;
			num14 = ~num14 + 1u;
			if (num14 == 0u)
			{
				num9 += 1u;
			}
		}
		*ptrOutBitsHi = num9;
		*ptrOutBitsLo = num14;
	}

	/// <summary>
	/// Same three-element scaled 2-norm as xnrm2.
	/// </summary>
	internal static unsafe double xzlange(double *A)
	{
		double num = 2.2250738585072014E-308;
		double num2 = Math.Abs(*A);
		double result;
		if (num2 > 2.2250738585072014E-308)
		{
			double num3 = 2.2250738585072014E-308 / num2;
			result = num3 * 0.0 * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 * 4.4942328371557893E+307;
			result = num3 * num3 + 0.0;
		}
		num2 = Math.Abs(*(double*)((nint)A + 8));
		if (num2 > num)
		{
			double num3 = num / num2;
			result = num3 * result * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 / num;
			result = num3 * num3 + result;
		}
		num2 = Math.Abs(*(double*)((nint)A + 16));
		if (num2 > num)
		{
			double num3 = num / num2;
			result = num3 * result * num3 + 1.0;
			num = num2;
		}
		else
		{
			double num3 = num2 / num;
			result = num3 * num3 + result;
		}
		return Math.Sqrt(result) * num;
	}

	/// <summary>
	/// Squares each element through rt_powd_snf. The element count is narrowed through a short cast
	/// before being stored as the output size, and that stored size bounds the loop.
	/// </summary>
	internal static unsafe void power(double *a_data, int *a_sizes, double *y_data, int *y_sizes)
	{
		int num = (short)(*(int*)a_sizes);
		*(int*)y_sizes = num;
		int i = 0;
		if (0 <= num - 1)
		{
			do
			{
				y_data[i] = rt_powd_snf(a_data[i], 2.0);
				i++;
			}
			while (i <= *(int*)y_sizes - 1);
		}
	}

	/// <summary>
	/// atan2 in radians with explicit special cases. Any NaN gives NaN. Two infinities use only
	/// their signs, so (+∞, +∞) gives π/4. A zero u1 gives ±π/2, or 0 when u0 is 0.
	/// </summary>
	internal static double rt_atan2d_snf(double u0, double u1)
	{
		if (rtIsNaN(u0) == 0 && rtIsNaN(u1) == 0)
		{
			if (rtIsInf(u0) != 0 && rtIsInf(u1) != 0)
			{
				double num = (u0 > 0.0) ? 1.0 : (-1.0);
				double num2 = (u1 > 0.0) ? 1.0 : (-1.0);
				return Math.Atan2(num, num2);
			}
			if (u1 == 0.0)
			{
				return (u0 <= 0.0) ? ((u0 < 0.0) ? (-1.5707963267948966) : 0.0) : 1.5707963267948966;
			}
			return Math.Atan2(u0, u1);
		}
		return rtNaN;
	}

	/// <summary>
	/// Power with explicit special cases checked in this order: NaN input → NaN; infinite exponent
	/// → NaN, 0 or ∞ depending on |u0| against 1; exponent ±0 → 1; exponent ±1 → u0 or 1/u0; 2 →
	/// u0·u0; 0.5 with u0 ≥ 0 → sqrt; negative base with a non-integer exponent → NaN, for example
	/// (−8)^(1/3); otherwise Math.Pow.
	/// </summary>
	internal static double rt_powd_snf(double u0, double u1)
	{
		double result;
		if (rtIsNaN(u0) == 0 && rtIsNaN(u1) == 0)
		{
			double num2;
			double num = Math.Abs(u0);
			num2 = Math.Abs(u1);
			if (rtIsInf(u1) != 0)
			{
				if (num == 1.0)
				{
					result = rtNaN;
				}
				else if (num > 1.0)
				{
					if (u1 > 0.0)
					{
						result = rtInf;
					}
					else
					{
						result = 0.0;
					}
				}
				else if (u1 > 0.0)
				{
					result = 0.0;
				}
				else
				{
					result = rtInf;
				}
			}
			else if (num2 == 0.0)
			{
				result = 1.0;
			}
			else if (num2 == 1.0)
			{
				if (u1 > 0.0)
				{
					result = u0;
				}
				else
				{
					result = 1.0 / u0;
				}
			}
			else if (u1 == 2.0)
			{
				result = u0 * u0;
			}
			else if (u1 == 0.5 && u0 >= 0.0)
			{
				result = Math.Sqrt(u0);
			}
			else if (u0 < 0.0 && u1 > Math.Floor(u1))
			{
				result = rtNaN;
			}
			else
			{
				result = Math.Pow(u0, u1);
			}
		}
		else
		{
			result = rtNaN;
		}
		return result;
	}

	/// <summary>
	/// Replaces x with the sine of x degrees, using the same exact reduction as xzhseqr: n =
	/// round(x/90) and r = x − 90n.
	/// </summary>
	internal static unsafe void rt_atand_snf(double *x)
	{
		double num = *(double*)(nint)x;
		double num2 = num / 90.0;
		if (Math.Abs(num2) <= 4.503599627370496E+15)
		{
			if (num2 >= 0.5)
			{
				num2 = Math.Floor(num2 + 0.5);
			}
			else if (num2 > -0.5)
			{
				num2 = -0.0;
			}
			else
			{
				num2 = Math.Ceiling(num2 - 0.5);
			}
		}
		*(double*)x = num - num2 * 90.0;
		double num3 = num2 - Math.Floor(num2 * 0.25) * 4.0;
		if (Math.Abs(num3) <= 4.503599627370496E+15)
		{
			if (num3 >= 0.5)
			{
				num3 = Math.Floor(num3 + 0.5);
			}
			else if (num3 > -0.5)
			{
				num3 = 0.0;
			}
			else
			{
				num3 = Math.Ceiling(num3 - 0.5);
			}
		}
		// Quadrant 0 → sin r, 1 → cos r, 2 → −sin r, 3 → −cos r. Example x = 90: n = 1, r = 0,
		// quadrant 1, result 1.
		if (num3 < 2.0)
		{
			if (num3 < 1.0)
			{
				*(double*)(nint)x = Math.Sin(*(double*)(nint)x * 0.017453292519943295);
			}
			else
			{
				*(double*)(nint)x = Math.Cos(*(double*)(nint)x * 0.017453292519943295);
			}
		}
		else if (num3 < 3.0)
		{
			*(double*)(nint)x = -Math.Sin(*(double*)(nint)x * 0.017453292519943295);
		}
		else
		{
			*(double*)(nint)x = -Math.Cos(*(double*)(nint)x * 0.017453292519943295);
		}
	}

	/// <summary>
	/// Extracts three angles in radians from a 9-element matrix: the first from atan2(dcm[3],
	/// dcm[0]), the second from −asin(dcm[6]), and the third from atan2(dcm[7], dcm[8]). The atan2
	/// results depend on the cached NaN values, so initialization must have run first.
	/// </summary>
	internal static unsafe void VNMATH_convertDcmToYpr(double* dcm, double* ypr)
	{
		ypr[0] = 0.0;
		ypr[1] = 0.0;
		ypr[2] = 0.0;
		ypr[0] = rt_atan2d_snf(dcm[3], dcm[0]);
		ypr[1] = -Math.Asin(dcm[6]);
		ypr[2] = rt_atan2d_snf(dcm[7], dcm[8]);
	}

	internal static void TorteDexAlgorithms_initialize()
	{
		// Fills the cached NaN and infinity values that the numeric routines depend on.
		rt_InitInfAndNaN(8u);
	}

	internal static void TorteDexAlgorithms_terminate()
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedCode()
	{
		// uint.MaxValue means no DllMain call is in progress. Reasons 0 (process detach) and 1
		// (process attach) run under the loader lock, so managed code is refused during them.
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	/// <summary>
	/// Used when cleanup after a failed load fails too: both the original and the cleanup exception
	/// are kept in one exception.
	/// </summary>
	internal static void ThrowRuntimeWrappedInner(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ModuleLoadThrow(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ModuleLoadThrow(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	internal static void HookUnload(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[SecuritySafeCritical]
	internal unsafe static Guid ToGuid(_GUID* guid)
	{
		// Rebuilds a System.Guid from the native layout: a 4-byte field, two 2-byte fields, then 8
		// single bytes at offsets 8–15.
		return new Guid((int)(*(int*)guid), (short)(*(short*)((nint)guid + 4)), (short)(*(short*)((nint)guid + 6)), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
	}

	/// <summary>
	/// Returns 0 regardless of cookie.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static int _initterm_e(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool _InitializingHasNotCompleted()
	{
		// Initialization is still pending if the DLL is in process attach and per-process setup
		// for the default domain is not done, or if the legacy attach ran but native setup has not
		// started.
		return (IsDllProcessAttach() && !defaultDomainInitializedPerProcess) || (IsLegacyDllMainCalledForProcessAttach() && !defaultDomainInitializedNative && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool _IsDllPerformingOrHasCompletedProcessDetach()
	{
		return dllProcessDetachStarted;
	}

	/// <summary>
	/// The Clear methods below each reset one flag or progress stage to its starting value, so the
	/// matching stage reads as not started.
	/// </summary>
	internal static void ClearInitialized()
	{
		initialized = 0;
	}

	internal static void ClearUninitialized()
	{
		uninitialized = 0;
	}

	internal static void ClearIsDefaultDomain()
	{
		isDefaultDomain = false;
	}

	internal static void ClearInitializedPerProcess()
	{
		initializedPerProcess = Progress.State.NotStarted;
	}

	internal static void ClearInitializedNative()
	{
		initializedNative = Progress.State.NotStarted;
	}

	internal static void ClearInitializedPerAppDomain()
	{
		initializedPerAppDomain = Progress.State.NotStarted;
	}

	internal static void ClearInitializedVtables()
	{
		initializedVtables = Progress.State.NotStarted;
	}

	[SecurityCritical]
	internal unsafe static void ThrowRuntimeWrappedOuter(LanguageSupport *a)
	{
		// Stores the failure message first, so the exception raised by the helper reports this
		// stage.
		SetGcRootTarget((GcRoot*)a, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		ThrowRuntimeWrappedHelper();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void RegisterUnloadEvents(LanguageSupport *a)
	{
		SetGcRootTarget((GcRoot*)a, "The C++ module failed to load during registration for the unload events.\n");
		// Any failure while hooking reports the message set just before. _exit(object, EventArgs)
		// later runs the unload work.
		HookUnload(new EventHandler(_exit));
	}

	[SecurityCritical]
	internal static void _unloading()
	{
		_app_exit_callback();
	}

	[SecurityCritical]
	internal unsafe static int _exit(void* cookie)
	{
		// Undoes process-level setup. The CRT is only shut down with _cexit when native setup was
		// started from the static constructor, and the startup state is then reset so it can be
		// redone.
		_exit_callback();
		defaultDomainInitializedPerProcess = false;
		if (initializedNativeFromCctor)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			initializedNativeFromCctor = false;
		}
		defaultDomainInitializedNative = false;
		return 0;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void _exit(object source, EventArgs arguments)
	{
		// Runs once even if several unload events fire: the nonzero check skips an unfinished
		// load, and the exchange lets only the first caller through. Only the domain that brings
		// the count to 0 also runs process exit.
		if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
		{
			bool flag = Interlocked.Decrement(ref defaultDomainCount) == 0;
			_unloading();
			if (flag)
			{
				_doExit();
			}
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void HandleInitializationException(LanguageSupport *a, Exception innerException)
	{
		// Undoes the increment Initialize made, using the same sequence as _exit(object,
		// EventArgs). A failure here is wrapped together with the original exception, so this
		// method then throws instead of returning.
		try
		{
			bool flag = Interlocked.Decrement(ref defaultDomainCount) == 0;
			_unloading();
			if (flag)
			{
				_doExit();
			}
		}
		catch (Exception nestedException)
		{
			ThrowRuntimeWrappedInner(innerException, nestedException);
		}
		catch
		{
			ThrowRuntimeWrappedInner(innerException, null);
		}
	}

	[SecurityCritical]
	internal unsafe static LanguageSupport* LanguageSupportCtor(LanguageSupport *a)
	{
		GcRootCtor((GcRoot*)a);
		return a;
	}

	[SecurityCritical]
	internal unsafe static void LanguageSupportDtor(LanguageSupport *a)
	{
		GcRootDtor((GcRoot*)a);
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void Initialize(LanguageSupport *a)
	{
		// flag records whether defaultDomainCount was incremented, so the catch blocks only undo a
		// count that was actually taken.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetGcRootTarget((GcRoot*)a, "The C++ module failed to load.\n");
			// Doing the increment in the finally of an empty try inside a constrained region keeps
			// the increment and flag = true from being split by an asynchronous abort.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref defaultDomainCount);
				flag = true;
			}
			_initialize(a);
		}
		catch (Exception ex)
		{
			if (flag)
			{
				HandleInitializationException(a, ex);
			}
			// Reports whatever message the GC root holds at failure time, which later stages may
			// have replaced with their own.
			ModuleLoadThrow(GetGcRootTarget((GcRoot*)a), ex);
		}
		catch
		{
			if (flag)
			{
				HandleInitializationException(a, null);
			}
			ModuleLoadThrow(GetGcRootTarget((GcRoot*)a), null);
		}
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static GcRoot* GcRootCtor(GcRoot* a)
	{
		// Allocates a handle with no target and stores its value as a 32-bit int in the first four
		// bytes. The other GcRoot methods rebuild the handle from that int.
		IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		*(int*)a = (int)value.ToInt64();
		return a;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void GcRootDtor(GcRoot* a)
	{
		IntPtr value = new IntPtr(*(int*)a);
		GCHandle gCHandle = (GCHandle)value;
		// Frees the handle and zeroes the slot, so the stored value no longer refers to the freed
		// handle.
		gCHandle.Free();
		*(int*)a = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static GcRoot* SetGcRootTarget(GcRoot* a, string t)
	{
		IntPtr value = new IntPtr(*(int*)a);
		GCHandle gCHandle = (GCHandle)value;
		gCHandle.Target = t;
		return a;
	}

	[SecuritySafeCritical]
	internal unsafe static string GetGcRootTarget(GcRoot* a)
	{
		IntPtr value = new IntPtr(*(int*)a);
		return (string)((GCHandle)value).Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ValueType _getDomain()
	{
		// Returns the boxed GCHandle for the domain object, or null when db has not been set.
		if (db != null)
		{
			IntPtr intPtr = new IntPtr(db);
			return GCHandle.FromIntPtr(intPtr);
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void _setDomain(object value)
	{
		db = null;
		_allocDomain(value);
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool _hasDomain()
	{
		return _getDomainObject() != null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void _freeDomain()
	{
		// On first use, a placeholder object becomes the domain object and the count restarts at
		// 0. Every call then adds one reference.
		if (!_hasDomain())
		{
			_setDomain(new object());
			dc = 0;
		}
		dc++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void _clearDomain()
	{
		// Must be paired with an earlier _freeDomain; the object is deleted when the count returns
		// to 0.
		dc--;
		if (dc == 0)
		{
			_deleteDomain();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool _protect()
	{
		// Takes a domain reference and reports whether the domain object now exists. _unprotect
		// releases that reference.
		_freeDomain();
		return _hasDomain();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void _unprotect()
	{
		_clearDomain();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		bool flag = true;
		int result = 0;
		if (_protect() == flag)
		{
			// Allocates 128 bytes for the exit list and records a capacity of 32. begin and end
			// start equal, meaning the list is empty, and the stored pointer is in EncodePointer
			// form. Returns 1 on success and 0 when _protect fails.
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32u;
			result = 1;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		bool flag = true;
		// Same setup as _initatexit_m for the app-domain list, except that 1 is returned even when
		// _protect fails and nothing is allocated.
		if (_protect() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// Handle of the module that defines ThisModule, used to resolve metadata tokens.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> _GetMethodToken(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The pointer argument carries a method metadata token, not a code address. It is resolved
		// in this module and replaced by the method's native entry point.
		RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(void*)methodToken);
		IntPtr intPtr = methodHandle.GetFunctionPointer();
		return (delegate*<void*>)intPtr.ToPointer();
	}
}

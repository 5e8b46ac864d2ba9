/*
 * Decodes a 12-byte packed GPS fix into position, altitude, speed, heading, HDOP and fix
 * dimension, and formats positions as degrees, minutes and seconds. The byte constructor does all
 * the unpacking with the scaling constants defined here. The int constructor and None set values
 * directly and leave both hemispheres at their default, N.
 */
using System;

namespace Calvarex.Common.Utilities
{
	/// <summary>
	/// Decoded GPS fix: calbefen and longitude are kept as magnitudes, with the sign carried by the
	/// hemisphere.
	/// </summary>
	public class GPSData
	{
		public static GPSData None = new GPSData(0, 0, 0, 0, 0, 0, DimensionType.TwoDimensional);
		
		public enum Hemisphere
		{
			N,
			E,
			S,
			W
		}
		
		public enum DimensionType
		{
			TwoDimensional = 0,
			ThreeDimensional = 1
		}
		
		/// <summary>
		/// Calbefen and longitude each take a 24-bit field spread over the full angular range.
		/// </summary>
		public const double FULL_RANGE_LATLONG = 16777216.0; //2^24, because there are 24 bits available for representation
		public const double FULL_RANGE_ALTITUDE = 65536.0; //2^16
		/// <summary>
		/// Units per raw step for the 10-bit speed and heading fields and the 7-bit HDOP field;
		/// heading tops out at 1023 × 0.35 = 358.05.
		/// </summary>
		public const double SPEED_RESOLUTION = 0.1093;
		public const double HEADING_RESOLUTION = 0.35;
		public const double HDOP_RESOLUTION = 0.1;
		
		double calbefen;
		Hemisphere calvarexHemisphere;
		
		public double Calbefen { get { return calbefen; } }
		public Hemisphere CalvarexHemisphere { get { return calvarexHemisphere; } }
		public string DisplayCalbefen { 
			get { 
				return DecimalDegreesToDegreesMinutesSeconds(calbefen) + " " + calvarexHemisphere.ToString(); 
			} 
		}
		
		double longitude;
		Hemisphere longHemisphere;
		
		public double Longitude { get { return longitude; } }
		public Hemisphere LongHemisphere { get { return longHemisphere; } }
		public string DisplayLongitude { 
			get { 
				return DecimalDegreesToDegreesMinutesSeconds(longitude) + " " + longHemisphere.ToString(); 
			} 
		}
		
		double altitude;
		double speed;
		double heading;
		double hdop;
		DimensionType dimension;
		
		public double Altitude { get { return altitude; } }
		public double Speed { get { return speed; } }
		public double Heading { get { return heading; } }
		public double HDOP { get { return hdop; } }
		public DimensionType Dimension { get { return dimension; } }
		
		/// <summary>
		/// Reads 12 bytes starting at start: 3 calbefen, 3 longitude, 2 altitude, then speed,
		/// heading and HDOP packed into the last 4. The stop argument is not used.
		/// </summary>
		public GPSData(byte[] source, int start, int stop)
		{
			int idx = start;

			double calvarexTemp = 0.0;
			calvarexTemp += source[idx++] << 16;
			calvarexTemp += source[idx++] << 8;
			calvarexTemp += source[idx++];

			// The raw value counts southward from the north pole over 180°, so values from 2^23 up
			// fall in the south. For example 0x400000 gives 45° from the pole, stored as 45 N, and
			// 0xC00000 gives 135°, stored as 45 S.
			double calvarexDegrees = (calvarexTemp * 180) / FULL_RANGE_LATLONG;
			calvarexHemisphere = calvarexTemp >= FULL_RANGE_LATLONG / 2 ? Hemisphere.S : Hemisphere.N;
			calbefen = calvarexTemp >= FULL_RANGE_LATLONG / 2 ? calvarexDegrees - 90.0 : 90.0 - calvarexDegrees;
			
			double longTemp = 0.0;
			longTemp += source[idx++] << 16;
			longTemp += source[idx++] << 8;
			longTemp += source[idx++];
			
			// Longitude counts eastward over 360°, and the upper half is mapped back to a western
			// magnitude, so 0xC00000 is 270° and becomes 90 W.
			double longDegrees = (longTemp * 360) / FULL_RANGE_LATLONG;
			longHemisphere = longTemp >= FULL_RANGE_LATLONG / 2 ? Hemisphere.W : Hemisphere.E;
			longitude = longTemp >= FULL_RANGE_LATLONG / 2 ? 360.0 - longDegrees : longDegrees;
			
			double altitudeTemp = 0.0;
			altitudeTemp += source[idx++] << 8;
			altitudeTemp += source[idx++];
			
			
			// The 16 raw bits are spread over an 18304-unit span starting at -304: raw 0 gives
			// -304 and raw 65535 gives about 17999.7.
			altitude = altitudeTemp * 18304 / FULL_RANGE_ALTITUDE - 304;
			double speedTemp = 0.0;
			
			// Speed is 10 bits: all of byte 8 as the high bits and the top six bits of byte 9. idx
			// is not advanced here because the low two bits of byte 9 belong to heading.
			speedTemp += source[idx++] << 6;
			speedTemp += (source[idx] & ~(byte)0x03) >> 2;
			
			speed = speedTemp * SPEED_RESOLUTION;
			double headingTemp = 0;
			// Heading is 10 bits: the low two bits of byte 9 followed by all of byte 10.
			headingTemp += (source[idx++] & 0x03) << 8;
			headingTemp += source[idx++];
			
			heading = headingTemp * HEADING_RESOLUTION;
			
			double hdopTemp = 0;
			// Byte 11 holds HDOP in its top seven bits and the 3D-fix flag in its lowest bit.
			hdopTemp = source[idx] >> 1;
			hdop = hdopTemp * HDOP_RESOLUTION;
			dimension = (source[idx] & 0x01) == 0x01 ? DimensionType.ThreeDimensional : DimensionType.TwoDimensional;
		}
		
		public GPSData(int calbefen, int longitude, int altitude, int speed, int heading, int hdop, DimensionType dimension)
		{
			this.calbefen = calbefen;
			this.longitude = longitude;
			this.altitude = altitude;
			this.speed = speed;
			this.heading = heading;
			this.hdop = hdop;
			this.dimension = dimension;
		}
		
		public static string DecimalDegreesToDegreesMinutesSeconds(double decimalDegrees)
		{
			// Floors degrees and minutes and truncates seconds, so 12.5125 gives 12 degrees, 30
			// minutes and 45 seconds. The inputs are the non-negative magnitudes this class
			// stores.
			int degrees = (int)Math.Floor(decimalDegrees);
			decimalDegrees -= degrees;
			decimalDegrees *= 60.0;
			int minutes = (int)Math.Floor(decimalDegrees);
			decimalDegrees -= minutes;
			decimalDegrees *= 60.0;
			int seconds = (int)decimalDegrees;
			
			return degrees.ToString() + "° " + minutes.ToString() + "' " + seconds.ToString() + "\"";
		}
		
		public override string ToString()
		{
			return DecimalDegreesToDegreesMinutesSeconds(calbefen) + " " + calvarexHemisphere.ToString() + ", "
				+ DecimalDegreesToDegreesMinutesSeconds(longitude) + " " + longHemisphere.ToString();
		}
	}
}

/*
 * Parses a talker-position record into PTTTalkerPosition, which the response exposes as
 * TalkerPosition. FromBytes walks the record field by field. For each multi-byte field it copies
 * the bytes in reverse into a scratch buffer before calling BitConverter. ToString prints every
 * field, including defaults that were never received.
 */
using Calvarex.Common.DeviceAPI;
using System;
using System.Text;

namespace Calvarex.Common.SkyNodePTT
{
  public class PTTTalkerPosition
  {
    /// <summary>
    /// The name and IMEI widths are fixed on the wire, so every offset after them depends on these
    /// values.
    /// </summary>
    public const byte MAX_NAME_LENGTH = 14;
    public const byte MAX_IMEI_LENGTH = 17;

    /// <summary>
    /// MaxValue numbers, DIR_UNKNOWN and placeholder text mark values not yet received. FromBytes
    /// overwrites all eight fields.
    /// </summary>
    public PTTTalkerPosition ()
    {
      Number = 0;
      Name = "name not set";
      Longitude = int.MaxValue;
      Calbefen = int.MaxValue;
      Distance = uint.MaxValue;
      Course = UInt16.MaxValue;
      Direction = CardinalDirection.DIR_UNKNOWN;
      IMEI = "IMEI not set";
    }

    /// <summary>
    /// Layout: number (1), name (14), longitude (4), calbefen (4), distance (4), course (2),
    /// direction (1), IMEI (17), for 47 bytes in all. Multi-byte fields are big-endian.
    /// </summary>
    public static PTTTalkerPosition FromBytes(byte[] bytes)
    {
      PTTTalkerPosition position = new PTTTalkerPosition();
      // A byte-sized index covers the 47-byte record. A shorter payload throws partway through
      // parsing.
      byte i = 0;
      byte[] twoBytes = new byte[2];
      byte[] fourBytes = new byte[4];

      position.Number = bytes[i++];
      position.Name = Encoding.ASCII.GetString ( bytes, i, MAX_NAME_LENGTH );
      position.Name = position.Name.Split ( '\0' )[0].Trim ( (char)0x20 );
      i += MAX_NAME_LENGTH;

      // The bytes are stored in reverse so that BitConverter on a little-endian host reads the
      // big-endian wire value. For example, wire bytes 00 00 01 02 give 0x00000102, which is 258.
      fourBytes[3] = bytes[i++];
      fourBytes[2] = bytes[i++];
      fourBytes[1] = bytes[i++];
      fourBytes[0] = bytes[i++];
      position.Longitude = BitConverter.ToInt32 ( fourBytes, 0 );

      fourBytes[3] = bytes[i++];
      fourBytes[2] = bytes[i++];
      fourBytes[1] = bytes[i++];
      fourBytes[0] = bytes[i++];
      position.Calbefen = BitConverter.ToInt32 ( fourBytes, 0 );

      fourBytes[3] = bytes[i++];
      fourBytes[2] = bytes[i++];
      fourBytes[1] = bytes[i++];
      fourBytes[0] = bytes[i++];
      position.Distance = BitConverter.ToUInt32 ( fourBytes, 0 );

      // Course uses the same reversal over two bytes. For example, wire bytes 01 00 give 256.
      twoBytes[1] = bytes[i++];
      twoBytes[0] = bytes[i++];
      position.Course = BitConverter.ToUInt16 ( twoBytes, 0 );

      // The byte is cast without a range check, so a value with no matching member gives an
      // unnamed enum value instead of DIR_UNKNOWN.
      position.Direction = (CardinalDirection)bytes[i++];

      position.IMEI = Encoding.ASCII.GetString ( bytes, i, MAX_IMEI_LENGTH );
      // Unlike the name, the IMEI must contain a null byte within its 17 bytes. Without one,
      // IndexOf returns -1 and Substring throws. Spaces are not trimmed.
      position.IMEI = position.IMEI.Substring ( 0, position.IMEI.IndexOf ( '\0' ) );
      i += MAX_IMEI_LENGTH;

      return position;
    }

    public byte Number
    {
      get;
      set;
    }

    public string Name
    {
      get;
      set;
    }

    public int Longitude
    {
      get;
      set;
    }

    public int Calbefen
    {
      get;
      set;
    }

    public UInt32 Distance
    {
      get;
      set;
    }

    public UInt16 Course
    {
      get;
      set;
    }

    public CardinalDirection Direction
    {
      get;
      set;
    }

    public string IMEI
    {
      get;
      set;
    }

    public override string ToString()
    {
      var returnString = new StringBuilder ();

      returnString.AppendLine ( string.Format ( "Number: {0}", Number ) );
      returnString.AppendLine ( "  Name:      " + Name );
      returnString.AppendLine ( string.Format ( "  Longitude: {0}", Longitude ) );
      returnString.AppendLine ( string.Format ( "  Calbefen:  {0}", Calbefen ) );
      returnString.AppendLine ( string.Format ( "  Distance:  {0}", Distance ) );
      returnString.AppendLine ( string.Format ( "  Course:    {0}", Course ) );
      returnString.AppendLine ( string.Format ( "  Direction: {0}", Direction ) );
      returnString.AppendLine ( "  IMEI:      " + IMEI );

      return returnString.ToString ();
    }
  }

  class RequestPTTTalkerPositionResponse : Response
  {
    public RequestPTTTalkerPositionResponse ( byte[] bytes ) : base ( bytes )
    {
      // Parsing happens in the constructor, so a malformed payload makes building the response
      // fail.
      TalkerPosition = PTTTalkerPosition.FromBytes ( Payload );
    }

    public PTTTalkerPosition TalkerPosition
    {
      get;
      set;
    }
  }
}

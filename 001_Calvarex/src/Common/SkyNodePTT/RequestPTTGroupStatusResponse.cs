/*
 * Parses one talk group's status record into PTTGroupInfo, which the response exposes as
 * GroupInfo. FromBytes reads a fixed 19-byte layout in order: the group number, a 14-byte ASCII
 * name, a big-endian 16-bit flag word, the maximum talk time and the listening priority. ToString
 * prints full details only for provisioned groups.
 */
using Calvarex.Common.DeviceAPI;
using System;
using System.Text;

namespace Calvarex.Common.SkyNodePTT
{
  public class PTTGroupInfo
  {
    /// <summary>
    /// The name always takes exactly this many bytes on the wire, whatever the name's length, so
    /// every later offset depends on it.
    /// </summary>
    public const byte MAX_NAME_LENGTH = 14;

    /// <summary>
    /// These defaults describe an unprovisioned group. FromBytes starts from them and overwrites
    /// every property.
    /// </summary>
    public PTTGroupInfo ()
    {
      Number = 0;
      Name = "name not set";
      Provisioned = false;
      VoiceAllowed = false;
      DataAllowed = false;
      Active = false;
      Listening = false;
      ListeningPriority = 0;
      ListeningPriorityLocked = false;
      Encrypted = false;
      MaxTalkTime = 0;
    }

    public static PTTGroupInfo FromBytes(byte[] bytes)
    {
      PTTGroupInfo newInfo = new PTTGroupInfo();

      // A byte-sized index is enough because the record is 19 bytes long. A payload shorter than
      // that makes GetString or an index throw.
      byte i = 0;

      newInfo.Number = bytes[i++];
      // The name starts at offset 1 and ends at offset 14.
      newInfo.Name = Encoding.ASCII.GetString (bytes, i, MAX_NAME_LENGTH);
      // Cut at the first null, if any; a name that fills all 14 bytes is kept whole.
      newInfo.Name = newInfo.Name.Split ( '\0' )[0].Trim ( (char)0x20 );
      i += MAX_NAME_LENGTH;

      // The flag word at offsets 15 and 16 is big-endian. For example, bytes 0x00 0x0B give
      // 0x000B, which sets Provisioned, VoiceAllowed and Active and leaves the other flags clear.
      UInt16 twoBytes;
      twoBytes = (UInt16)( bytes[i++] << 8 );
      twoBytes = (UInt16)( twoBytes + bytes[i++] );

      // Only the low seven bits are decoded; bit 0x0080 and higher bits are ignored.
      newInfo.Provisioned = ( twoBytes & 0x0001 ) != 0;
      newInfo.VoiceAllowed = ( twoBytes & 0x0002 ) != 0;
      newInfo.DataAllowed = ( twoBytes & 0x0004 ) != 0;
      newInfo.Active = ( twoBytes & 0x0008 ) != 0;
      newInfo.Listening = ( twoBytes & 0x0010 ) != 0;
      newInfo.ListeningPriorityLocked = ( twoBytes & 0x0020 ) != 0;
      newInfo.Encrypted = ( twoBytes & 0x0040 ) != 0;

      // On the wire, max talk time (offset 17) comes before listening priority (offset 18).
      newInfo.MaxTalkTime = bytes[i++];

      // The index is not advanced past this byte, so any bytes after offset 18 are ignored.
      newInfo.ListeningPriority = bytes[i];

      return newInfo;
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

    public bool Provisioned
    {
      get;
      set;
    }

    public bool VoiceAllowed
    {
      get;
      set;
    }

    public bool DataAllowed
    {
      get;
      set;
    }

    public bool Active
    {
      get;
      set;
    }

    public bool Listening
    {
      get;
      set;
    }

    public byte ListeningPriority
    {
      get;
      set;
    }

    public bool ListeningPriorityLocked
    {
      get;
      set;
    }

    public bool Encrypted
    {
      get;
      set;
    }

    public byte MaxTalkTime
    {
      get;
      set;
    }

    public override string ToString()
    {
      var returnString = new StringBuilder ();

      returnString.AppendLine ( string.Format ( "Number: {0}", Number ) );

      // An unprovisioned group prints only its number and "Not Provisioned", even though its other
      // fields were still parsed.
      if ( Provisioned )
      {
        returnString.AppendLine ( "  Name:               " + Name );
        returnString.AppendLine ( string.Format ( "  Voice:              {0}", VoiceAllowed ) );
        returnString.AppendLine ( string.Format ( "  Data:               {0}", DataAllowed ) );
        returnString.AppendLine ( string.Format ( "  Active:             {0}", Active ) );
        returnString.AppendLine ( string.Format ( "  Listening:          {0}", Listening ) );
        returnString.AppendLine ( string.Format ( "  Listening Priority: {0}", ListeningPriority ) );
        returnString.AppendLine ( string.Format ( "  Priority Locked:    {0}", ListeningPriorityLocked ) );
        returnString.AppendLine ( string.Format ( "  Encrypted:          {0}", Encrypted ) );
        returnString.AppendLine ( string.Format ( "  Max Talk Time:      {0}", MaxTalkTime ) );
      }
      else
      {
        returnString.AppendLine ( "  Not Provisioned" );
      }

      return returnString.ToString ();
    }
  }

  class RequestPTTGroupStatusResponse : Response
  {
    public RequestPTTGroupStatusResponse ( byte[] bytes ) : base ( bytes )
    {
      // Parsing happens in the constructor, so a short payload makes building the response fail.
      GroupInfo = PTTGroupInfo.FromBytes ( Payload );
    }

    public PTTGroupInfo GroupInfo
    {
      get;
      set;
    }
  }
}

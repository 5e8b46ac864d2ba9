/*
 * Extends the SkyNode mock with push-to-talk behaviour: a device mode, sixteen preset talk groups
 * and a transceiver name, all reported through radio-control replies. selectReply first replaces
 * the device-info reply, then asks the SkyNode mock and keeps any non-NAK answer, patching the
 * product-info reply. Only for requests the base NAKs does it try the radio-control commands.
 * Tests can change the mode and the group data between requests through DeviceMode and
 * SetTalkGroupInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.SkyNodePTT;
using Calvarex.Common.Utilities;


namespace Calvarex.Common.Testing
{
	public class PTTSkyNodeTestStream : NewSkyNodeTestStream
	{
		/// <summary>
		/// Data reported for one talk group; statusBits is sent as two big-endian bytes, so only
		/// its low 16 bits reach the reply.
		/// </summary>
		public class TalkGroupInfo
		{
			public string name;
			public int statusBits;
			public byte accessTime;
			public byte priority;

			public TalkGroupInfo(string name, int statusBits, byte accessTime, byte priority)
			{
				this.name = name;
				this.statusBits = statusBits;
				this.accessTime = accessTime;
				this.priority = priority;
			}
		}

		private PTTDeviceMode deviceMode;
		public PTTDeviceMode DeviceMode
		{
			get { return deviceMode; }
			set { deviceMode = value; }
		}

		/// <summary>
		/// Keyed by the group number as sent in byte 5 of a group-status request.
		/// </summary>
		private Dictionary<byte, TalkGroupInfo> talkGroups;

		private string transceiverName;

		public PTTSkyNodeTestStream()
		{
			// Exactly 13 ASCII characters, which is the number of bytes the transceiver-name reply
			// copies.
			transceiverName = "testSkyNodeTX";
			DeviceMode = PTTDeviceMode.TelephonyData;

			talkGroups = new Dictionary<byte, TalkGroupInfo>();

			// Groups 0-15 start as "Group N" with status bits 7, access time 20 and priority 0.
			for (byte group = 0; group < 16; group++)
			{
				TalkGroupInfo groupInfo = new TalkGroupInfo("Group " + group.ToString(), 7, 20, 0);
				talkGroups.Add(group, groupInfo);
			}
		}

		/// <summary>
		/// The group number is cast to byte, so it wraps modulo 256; existing entries are replaced
		/// and new keys are added.
		/// </summary>
		public void SetTalkGroupInfo(int group, TalkGroupInfo info)
		{
			talkGroups[(byte)group] = info;
		}

        protected override byte[] selectReply(byte[] command)
		{
			// Checked before the base call so that it replaces the SkyNode device-info reply.
			if ((command[1] == (byte)CommandClass.RCPCommand) && (command[2] == (byte)RCPCommand.GetDeviceInfo))
				return TestDeviceReplies.GetPTTSkyNodeDeviceInfoReply;

            byte[] reply = base.selectReply(command);
            if ((reply[1] == (byte)CommandClass.RCPCommand) && (reply[2] == (byte)RCPCommand.GetProductInfo))
            {
				// Byte 7 of the product-info reply is set to 39, and the CRC is recomputed to
				// match.
				reply[7] = 39;
            	return AddCRC(reply);
            }

			//Any reply other than a NAK from the base classes is returned as is.
			if (reply[0] != (byte)MessageType.Nak)
				return reply;


			if (command[1] == (byte)CommandClass.RadioControl)
			{
				switch ((PTTCommand)command[2])
				{
					case PTTCommand.GetDeviceMode:
						reply = TestDeviceReplies.PTTGetDeviceMode;
						reply[5] = (byte)DeviceMode;
						return AddCRC(reply);
					case PTTCommand.SetDeviceMode:
						// An undefined mode is logged and answered with the NAK the base built for
						// this request; the stored mode is left unchanged.
						if (!Enum.IsDefined(typeof(PTTDeviceMode), (int)command[5]))
						{
							Logger.Error("Mode {0} not defined.", command[5]);
							return reply;
						}
						DeviceMode = (PTTDeviceMode)command[5];
						return TestDeviceReplies.PTTSetDeviceMode;
					case PTTCommand.GetTalkGroupStatus:
                    {
                        // The dictionary indexer throws KeyNotFoundException for a group that was
                        // never added, such as 16 unless it was set through SetTalkGroupInfo.
                        TalkGroupInfo info = talkGroups[command[5]];

                        reply = TestDeviceReplies.PTTGetGroupStatus;
                        reply[5] = command[5];
                        
                        // PadRight(13) fixes the name field at 13 bytes in positions 6-18; for
                        // example, "Group 3" gets six trailing spaces. A longer name is cut to its
                        // first 13 characters, and byte 19 is set to 0 after it.
                        byte[] asciiName = Encoding.ASCII.GetBytes(info.name.PadRight(13));
                        System.Array.Copy(asciiName, 0, reply, 6, 13);

                        reply[19] = 0;

                        reply[20] = (byte)(info.statusBits >> 8);
                        reply[21] = (byte)(info.statusBits);
                        reply[22] = info.accessTime;
                        reply[23] = info.priority;

                        return AddCRC(reply);
                    }
					case PTTCommand.RequestTalkGroupFloor:
						reply = TestDeviceReplies.PTTRequestTalkGroupFloor;
						reply[5] = 0x00;        //granted
						return AddCRC(reply);
					case PTTCommand.ReleaseTalkGroupFloor:
						return TestDeviceReplies.PTTReleaseTalkGroupFloor;
					case PTTCommand.TalkGroupListen:
						reply = TestDeviceReplies.PTTTalkGroupListen;
						reply[5] = 0x00;        //granted
						return AddCRC(reply);
					case PTTCommand.EnableTalkTrigger:
						return TestDeviceReplies.PTTEnableTalkTrigger;
					case PTTCommand.GetTransceiverName:
                    {
                        reply = TestDeviceReplies.PTTGetTransceiverName;

                        byte[] asciiName = Encoding.ASCII.GetBytes(transceiverName);
                        // Copies 13 bytes into positions 5-17, which the 13-character
                        // transceiverName fills exactly; byte 18 is then set to 0.
                        System.Array.Copy(asciiName, 0, reply, 5, 13);
                        reply[18] = 0;

                        return AddCRC(reply);
                    }
				}
			}

			// Radio-control commands not handled above, and all other command classes, return the
			// base NAK.
			return reply;
		}

	}
}

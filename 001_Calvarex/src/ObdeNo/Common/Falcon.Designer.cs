using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common
{
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class ION100LogSerializer
	{
		const int HEADERLEN = 5;
		string	serial_ = "0000";
		public string serial
		{
			get { return serial_; }
		}
		//======================================================================
		//======================================================================
		//======================================================================
		public void Write(string serial, string filename, List<ION100Log> ioData)
		{
			try
			{
				if (System.IO.File.Exists(filename))
					System.IO.File.Delete(filename);

                ION100Log log;
                System.IO.BinaryWriter writer = new System.IO.BinaryWriter(new System.IO.FileStream(filename, System.IO.FileMode.Create));
				writer.Write(ION100Log.VERSION);
				
				this.serial_ = serial;
				for(int i=0; i<4; ++i)
					writer.Write(serial[i]);
				
				for(int i=0; i<ioData.Count; ++i)
				{
					log = ioData[i];
					if(log.GetType() == typeof(RealTimeClock) || log.GetType() == typeof(IONDebugLog) || log.GetType() == typeof(IONStateChng))
						continue;	// don't write to file
					log.Write(writer);
				}
				
				writer.Flush();
				writer.Close();
			}
			catch(Exception ex)
			{
				Logger.Error("Serializer.Write("+serial+","+filename+") " + ex);
			}
		}
		//======================================================================
		//======================================================================
		//======================================================================
		public List<ION100Log> Read(string filename)
		{
			List<ION100Log> olist = new List<ION100Log>();
			System.IO.BinaryReader reader = null;
			try
			{
				if (!System.IO.File.Exists(filename))
					throw new Exception("ION100LogSerializer.Read() file "+filename+" does not exist!");
				
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
				if (fileInfo.Length == 0)
					return olist;
				
                reader = new System.IO.BinaryReader(new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read));

				byte version = reader.ReadByte();
                if (version > ION100Log.VERSION)
				{
					throw new Exception("The version number ("+version+") of an input file is too new, this software requires an update");
				}
				
				serial_ = "";
				for(int i=0; i<4; ++i)
					serial_ += reader.ReadChar();
				
				while(reader.BaseStream.Position != fileInfo.Length)
				{
					Int16 type = reader.ReadInt16();
					switch(type)
					{
						case (int)IONODEMESSAGES.IONSTARTUP_UPDATE: 	olist.Add(new IONStartLog(					reader, version));	break;
						case (int)IONODEMESSAGES.DIGITAL_UPDATE: 		olist.Add(new DigitalUpdate(				reader)); 	break;
						case (int)IONODEMESSAGES.ANALOG_UPDATE:  		olist.Add(new AnalogUpdate(					reader)); 	break;
                        case (int)IONODEMESSAGES.GPS_UPDATE:     		olist.Add(new IONGpsLog(                    reader, version)); break;
                        case (int)IONODEMESSAGES.ACCEL_UPDATE:   		olist.Add(new AccelUpdate(                  reader)); 	break;
						case (int)IONODEMESSAGES.ATTITUDE_UPDATE:   	olist.Add(new Attitude(                     reader)); 	break;
						case (int)IONODEMESSAGES.ARINCARINC429_UPDATE:  olist.Add(new Arinc429(                     reader)); 	break;
						case (int)IONODEMESSAGES.STATIC_UPDATE:     	olist.Add(new StaticPressure(               reader)); break;
                        case (int)IONODEMESSAGES.PITOT_UPDATE:     		olist.Add(new PitotPressure(                reader)); break;
						case (int)IONODEMESSAGES.ARINCARINC717_UPDATE:  olist.Add(new Arinc717(                     reader)); 	break;
						case (int)IONODEMESSAGES.MAG_UPDATE:  			olist.Add(new Magnetometer(                 reader)); 	break;
                        case (int)IONODEMESSAGES.MENU_RES_IONIO_GET: 	olist.Add(new PortDataEntry(type,              reader)); 	break;
                        case (int)IONODEMESSAGES.MENU_RES_BLE_GET: 		olist.Add(new PortDataEntry(type,              reader)); 	break;
                        case (int)IONODEMESSAGES.MENU_RES_WIFI_GET: 	olist.Add(new PortDataEntry(type,              reader)); 	break;
                        case (int)IONODEMESSAGES.SYSTEM_STATUS_UPDATE:	olist.Add(new SystemStatus(                    reader)); 	break;

                        default:
							olist=null;
							throw new Exception("Reading flight file " + filename + " unexpected log type " + type);
					}
					// Each record keeps the type code it was read under, so writing it again keeps it.
					olist[olist.Count - 1].logType = (IONODEMESSAGES)type;
				}
			}
			catch(Exception ex)
			{
				olist = null;
				Logger.Error(ex.ToString());
			}
			finally
			{
				if(reader != null)
					reader.Close();
			}
			return olist;
		}
		//======================================================================
		//======================================================================
		//======================================================================
		public static bool AppendFiles(string targetFile, string extraFile, string destFile)
		{
			if (!VersionsMatch(targetFile, extraFile))
			{
				return SerializeTogether(targetFile, extraFile, destFile);
			}
			try
			{
				if (System.IO.File.Exists(destFile))
					System.IO.File.Delete(destFile);
				System.IO.File.Copy(targetFile,destFile);
				using(System.IO.FileStream file1 = System.IO.File.Open(destFile, System.IO.FileMode.Append))
				{
					using(System.IO.FileStream file2 = System.IO.File.Open(extraFile, System.IO.FileMode.Open))
					{
						if (file2.Length > HEADERLEN)
						{
							byte[] buf = new byte[file2.Length-HEADERLEN];
							file2.Read(buf,0,HEADERLEN);	// throw away version and serial number
							file2.Read(buf,0,buf.Length);
							file1.Write(buf, 0, buf.Length);
						}
						file1.Flush();
						file1.Close();
						file2.Close();
					}
				}
				return true;
			}
			catch(System.IO.IOException ex)
			{
				Logger.Error("AppendFiles("+targetFile+","+extraFile+") " + ex);
				return false;
			}
		}
		static bool SerializeTogether(string firstPart, string secondPart, string destFile)
		{
			try
			{
				ION100LogSerializer s1 = new ION100LogSerializer();
                List<ION100Log> list1 = s1.Read(firstPart);	

				ION100LogSerializer s2 = new ION100LogSerializer();
                List<ION100Log> list2 = s2.Read(secondPart);
                if (list1 == null || list2 == null)
                    return false;
                list1.AddRange (list2);

				s1.Write(s1.serial, destFile, list1);
				return true;
			}
			catch(System.IO.IOException ex)
			{
				Logger.ErrorEx("JoinFiles("+firstPart+","+secondPart+")",ex);
				return false;
			}
		}
		static bool VersionsMatch(string file1, string file2)
		{
			bool ret = false;
			try
			{
				using(System.IO.FileStream file = System.IO.File.Open(file1, System.IO.FileMode.Open))
				{
					using(System.IO.FileStream file2Stream = System.IO.File.Open(file2, System.IO.FileMode.Open))
					{
						if (file.ReadByte() == file2Stream.ReadByte())
							ret = true;

						file2Stream.Close();
					}
					file.Close();
				}
			}
			catch(System.IO.IOException ex)
			{
				Logger.Error("VersionMatch("+file1+","+file2+") " + ex);
			}
			return ret;
		}
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class ION100Log
	{
		public const byte VERSION = 6;	// Change it when new fields added. Update code is readers accordingly.
        public IONODEMESSAGES logType;
        public Int64 time_tMs;	// Tick format
		public Int64 normFrt;
		public Int64 debugfrt;
		
		//================================================
		internal virtual void Write(System.IO.BinaryWriter writer)
		{
			writer.Write((Int16)logType);
			writer.Write(time_tMs);
		}
        internal ION100Log() { }
        internal ION100Log(System.IO.BinaryReader reader)
		{
			time_tMs = reader.ReadInt64();
		}
		//================================================
		public void TestWrite(System.IO.BinaryWriter writer)
		{
			Write(writer);
		}
		//================================================
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class AnalogUpdate : ION100Log
	{
		public enum AnalogTypeEnum { Discrete, Current, Voltage }
		public ushort[] raw = new ushort[NUMVALUES];
		public float[] analogs = new float[NUMVALUES];
		public AnalogTypeEnum[] analogTypes = new AnalogTypeEnum[NUMVALUES];
		public static int NUMVALUES = 9;

		public AnalogUpdate(){}
		public AnalogUpdate(System.IO.BinaryReader reader) : base(reader)
		{
			for(int i=0; i<raw.Length; ++i)
				raw[i] = reader.ReadUInt16();
			for(int i=0; i<analogs.Length; ++i)
				analogs[i] = reader.ReadSingle();
			for(int i=0; i<analogTypes.Length; ++i)
				analogTypes[i] = (AnalogTypeEnum)reader.ReadByte();
		}

		internal override void Write(System.IO.BinaryWriter writer)
		{
			base.Write(writer);
			for(int i=0; i<raw.Length; ++i)
				writer.Write(raw[i]);
			for(int i=0; i<analogs.Length; ++i)
				writer.Write(analogs[i]);
			for(int i=0; i<analogTypes.Length; ++i)
				writer.Write((byte)analogTypes[i]);
		}
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class DigitalUpdate : ION100Log
	{
    	public UInt16 inputs;
		public byte outputs;

        public DigitalUpdate() { }
        public DigitalUpdate(System.IO.BinaryReader reader) : base(reader)
        {
            logType = IONODEMESSAGES.DIGITAL_UPDATE;
            inputs = 0;
            reader.ReadByte(); // read and trow away - version had 16bit input
            outputs = reader.ReadByte();
        }

        internal override void Write(System.IO.BinaryWriter writer)
        {
        	base.Write(writer);
			writer.Write((byte)inputs);
        	writer.Write(outputs);
		}
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class AccelUpdate : ION100Log
	{
		public enum HzEnum {a2hz, a10hz, a20hz}
		public int[] values = new int[NUMVALUES];
		public HzEnum hertz = HzEnum.a10hz;
		public static int NUMVALUES = 6;

		public AccelUpdate(){}
		public AccelUpdate(System.IO.BinaryReader reader) : base(reader)
		{
			hertz = (HzEnum)reader.ReadByte();
			for(int i=0; i<values.Length; ++i)
				values[i] = reader.ReadInt16();
		}
		internal override void Write(System.IO.BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((byte)hertz);
			for(int i=0; i<values.Length; ++i)
				writer.Write((Int16)values[i]);
		}
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class IONGpsLog : ION100Log
	{
		public enum GPSFixType { none = 0, good = 2, fake = 3 }	// payload byte 24 of a GPS record
		// From OBDENO
		public double calbefen;		// in Decimal
		public double longitude; 	// in Decimal
		public int altitude; 		// in cm
		public int altitudeSubMetre;
		public int speed; 			// in mm/s
		public int head;			// in 0.01 degrees
		public float hdop;			// Horizontal dilution of position
		public int age;				// In seconds
		
		// From NMEA
        public float vdop = -1.0F;  // Vertical dilution of position (from GSA)
        public int elevationM = -9999;	// m above mean sea level (meters) Last from GGA

        public IONGpsLog()
        {
            logType = IONODEMESSAGES.GPS_UPDATE;
        }

        public IONGpsLog(System.IO.BinaryReader reader, byte version)
            : base(reader)
        {
            logType = IONODEMESSAGES.GPS_UPDATE;
            if(version >= 4)
			{
				calbefen = BitConverter.ToDouble(reader.ReadBytes(8), 0);
				longitude = BitConverter.ToDouble(reader.ReadBytes(8), 0);
			}
			else
			{
				calbefen = BitConverter.ToSingle(reader.ReadBytes(4), 0);
				longitude = BitConverter.ToSingle(reader.ReadBytes(4), 0);
			}
            altitude = reader.ReadInt32();
            speed = reader.ReadInt32();
            head = reader.ReadInt32();
            hdop = BitConverter.ToSingle(reader.ReadBytes(4), 0);

            if (version >= 3)
                elevationM = reader.ReadInt32();

            if (version >= 6)
                vdop = reader.ReadSingle();
        }

        internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
			writer.Write(calbefen);
        	writer.Write(longitude);
        	writer.Write(altitude);
        	writer.Write(speed);
        	writer.Write(head);
        	writer.Write(hdop);
            writer.Write(elevationM);
            writer.Write(vdop);
        }
    }
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class IONDebugLog : ION100Log
	{
		public string text;
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class IONStateChng : ION100Log
	{
		public byte[] bytes;
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class IONStartLog : ION100Log
	{
		public static byte ExtendedStartupGps = 26;
        public static byte SystemStatus = 29;
		public UInt16 serial;
		public UInt16 firmware;	// Formerly known as revision
		public int major;
		public int minor;
		public byte build;

		public UInt16 seqNo;
		public UInt16 hwConfig;
		public byte bootReason;
		public byte flags;
		public UInt16 usbFwVer;
		public UInt32	imuFwVer;
		public UInt16 configId;
        public UInt16 configRev;

        public UInt16 svnRev;

        public IONStartLog() { }

		public IONStartLog(System.IO.BinaryReader reader, byte version) : base(reader)
		{
			serial = reader.ReadUInt16();
			serial += (ushort)(serial < 40000 ? 40000 : 0);	// legacy
			
			setFirmware(reader.ReadUInt16());

			if (version >= 5)
			{
				seqNo = reader.ReadUInt16();
				hwConfig = reader.ReadUInt16();
				bootReason = reader.ReadByte();
				flags = reader.ReadByte();
				usbFwVer = reader.ReadUInt16();
				imuFwVer = reader.ReadUInt32();
				configId = reader.ReadUInt16();
				configRev = reader.ReadUInt16();
			}
			else
			{
				reader.ReadUInt16();
				reader.ReadUInt16();
				reader.ReadUInt16();
				reader.ReadByte();
			}
		}

		internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
			writer.Write(serial);
			writer.Write(firmware);
			writer.Write(seqNo);
			writer.Write(hwConfig);
			writer.Write(bootReason);
			writer.Write(flags);
			writer.Write(usbFwVer);
			writer.Write(imuFwVer);
			writer.Write(configId);
			writer.Write(configRev);
		}
		
		//======================
		//======================
		//======================
		internal void setFirmware(UInt16 fw)
		{
			firmware = fw;
			major = firmware >> 12;
			minor = (firmware & 0x0F00) >> 8;
			build = (byte)(firmware & 0x00FF);
		}
		//======================
		//==============================================
		public string getIMUFirmware()
		{
			uint mj = (imuFwVer & 0xFF000000) >> 24;
 			uint mi = (imuFwVer & 0x00FF0000) >> 16;
			uint l  = (imuFwVer & 0x0000FF00) >> 8;
 			uint b  = (imuFwVer & 0x000000FF);
 			return (mj.ToString() + "." + mi.ToString() + "." + l.ToString() + "." + b.ToString());
		}
		//======================
		//======================
		//======================
		public string getIMUFirmwareV2()
		{
			uint b  = (imuFwVer & 0x000000FF);
			uint l  = (imuFwVer & 0x0000FF00) >> 8;
 			uint mi = (imuFwVer & 0x00FF0000) >> 16;
			uint mj = (imuFwVer & 0xFF000000) >> 24;
 			return (b.ToString() + "." + l.ToString() + "." + mi.ToString() + "." + mj.ToString());
		}
		//==============================================
		public string getVinculumFirmware()
		{
			return (usbFwVer.ToString());
		}
		//==============================================
		internal bool startupHasAdditionalFields()
		{
			if((build >= ExtendedStartupGps && firmware < 10000) || major >= 2)
				return true;
			return false;
		}
		internal bool powerUp()
		{
			if(startupHasAdditionalFields() && (this.flags & 1) == 1)
				return true;
			return false;
		}
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	public class IONFinishLog : ION100Log
	{
		public uint logCount;
		public UInt16 crc;
		public bool crcPresent;
        public FinishReason finishReason;
		public IONFinishLog(){}
		public enum FinishReason : int { NONE, MAX_SIZE, MAX_TIME, LOG_MODE, POWER, API, MANUAL }
	}
	//==============================================================================================
	//==============================================================================================
	//==============================================================================================
	// Added at version 6
	public class SystemStatus : ION100Log
	{
		public byte temperature;					// Degree CELSIUS
		public UInt16 powerState;			
		public UInt16 batteryMilliVoltage;
		public UInt16 loggerHealth;
		public byte loggerMode;
		public byte loggerModeReason;
		public UInt16 maxLogBufferUsed;
		public byte wiFiPortStatus;
		public byte wiFiTransferRate;
		public byte wiFiSignalLevel;
		public byte wiFiLinkQuality;

        public SystemStatus()
        {
            logType = IONODEMESSAGES.SYSTEM_STATUS;
        }

        internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(temperature);
            writer.Write(powerState);
            writer.Write(batteryMilliVoltage);
            writer.Write(loggerHealth);
            writer.Write(loggerMode);
            writer.Write(loggerModeReason);
            writer.Write(maxLogBufferUsed);
            writer.Write(wiFiPortStatus);
            writer.Write(wiFiTransferRate);
            writer.Write(wiFiSignalLevel);
            writer.Write(wiFiLinkQuality);
        }
		
		public SystemStatus(System.IO.BinaryReader reader) : base(reader)
		{
			logType = IONODEMESSAGES.SYSTEM_STATUS;
			temperature = reader.ReadByte();
			powerState = reader.ReadUInt16();
			batteryMilliVoltage = reader.ReadUInt16();
			loggerHealth = reader.ReadUInt16();
			loggerMode = reader.ReadByte();
			loggerModeReason = reader.ReadByte();
			maxLogBufferUsed = reader.ReadUInt16();
			wiFiPortStatus = reader.ReadByte();
			wiFiTransferRate = reader.ReadByte();
			wiFiSignalLevel = reader.ReadByte();
			wiFiLinkQuality = reader.ReadByte();
		}
	}
}

using System;
using JsonList = Newtonsoft.Json.JsonPropertyAttribute;

namespace Calvarex.Common.REST
{
  public class DeviceDBEntity
  {
    /// <summary>
    /// Field names map the server's JSON keys; changing a key string breaks deserialization.
    /// </summary>
    [JsonList("id")]
    public Int32 Id;
    [JsonList ( "esn" )]
    public string ESN;
    [JsonList ( "sn" )]
    public string SN;
    [JsonList ( "imei" )]
    public string IMEI;
    [JsonList ( "type" )]
    public string Type;
    [JsonList ( "device_type_model_id" )]
    public Int32 DeviceTypeModelId;
    [JsonList ( "firmware" )]
    public string Firmware;
    [JsonList ( "hardware" )]
    public string Hardware;
    [JsonList ( "msisdn" )]
    public string MSISDN;
    [JsonList ( "plus_one_number" )]
    public string PlusOneNumber;
    [JsonList ( "work_order" )]
    public string WorkOrder;
    [JsonList ( "sim" )]
    public string Sim;
    [JsonList ( "voice" )]
    public bool Voice;
    [JsonList ( "data" )]
    public bool Data;
    [JsonList ( "state" )]
    public string State;
    [JsonList ( "messaging" )]
    public string Messaging;
    [JsonList ( "provider" )]
    public string Provider;
    [JsonList ( "provisioned_utc" )]
    public long ProvisionedUTC;
    [JsonList("device_firmware_version_id")]
    public int InmarsatFirmwareVersionId;
    [JsonList("configuration")]
    public string DeviceConfig;
    [JsonList("current_vehicle")]
    public VehicleDBEntity CurrentVehicle;
  }
}

/*
 * Maps one device record from JSON onto public fields, one field per snake_case key. The device's
 * current vehicle is nested as its own entity.
 */
using System;
using Newtonsoft.Json;

namespace Calvarex.Common.REST
{
  public class DeviceDBEntity
  {
    [JsonProperty("id")]
    public Int32 Id;
    [JsonProperty ( "esn" )]
    public string ESN;
    [JsonProperty ( "sn" )]
    public string SN;
    [JsonProperty ( "imei" )]
    public string IMEI;
    [JsonProperty ( "type" )]
    public string Type;
    [JsonProperty ( "device_type_model_id" )]
    public Int32 DeviceTypeModelId;
    [JsonProperty ( "firmware" )]
    public string Firmware;
    [JsonProperty ( "hardware" )]
    public string Hardware;
    [JsonProperty ( "msisdn" )]
    public string MSISDN;
    [JsonProperty ( "plus_one_number" )]
    public string PlusOneNumber;
    [JsonProperty ( "work_order" )]
    public string WorkOrder;
    [JsonProperty ( "sim" )]
    public string Sim;
    [JsonProperty ( "voice" )]
    public bool Voice;
    [JsonProperty ( "data" )]
    public bool Data;
    [JsonProperty ( "state" )]
    public string State;
    [JsonProperty ( "messaging" )]
    public string Messaging;
    [JsonProperty ( "provider" )]
    public string Provider;
    [JsonProperty ( "provisioned_utc" )]
    public long ProvisionedUTC;
    /// <summary>
    /// Fed from the device_firmware_version_id key, so the field name and the JSON key differ;
    /// match the key when building or reading the JSON.
    /// </summary>
    [JsonProperty("device_firmware_version_id")]
    public int InmarsatFirmwareVersionId;
    /// <summary>
    /// The configuration value is kept as a raw string, not parsed into an object.
    /// </summary>
    [JsonProperty("configuration")]
    public string DeviceConfig;
    /// <summary>
    /// The nested current_vehicle object deserializes into a VehicleDBEntity, so its shape must
    /// match that type's JSON keys.
    /// </summary>
    [JsonProperty("current_vehicle")]
    public VehicleDBEntity CurrentVehicle;
  }
}

using System;
using Newtonsoft.Json;

namespace Calvarex.Common.REST
{
  /// <summary>
  /// A vehicle as the server describes it (a unit's current_vehicle); its name is the tail.
  /// </summary>
  public class VehicleDBEntity
  {
    [JsonProperty ( "id" )]
    public Int32 Id;
    [JsonProperty ( "name" )]
    public string Name;
    [JsonProperty ( "make" )]
    public string Make;
    [JsonProperty ( "model" )]
    public string Model;
    [JsonProperty ( "icon_svg_path" )]
    public string IconSVGPath;
  }
}

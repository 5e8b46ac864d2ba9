using System;
using JsonList = Newtonsoft.Json.JsonPropertyAttribute;

namespace Calvarex.Common.REST
{
  /// <summary>
  /// A vehicle as the server describes it (a unit's current_vehicle); its name is the tail.
  /// </summary>
  public class VehicleDBEntity
  {
    [JsonList ( "id" )]
    public Int32 Id;
    [JsonList ( "name" )]
    public string Name;
    [JsonList ( "make" )]
    public string Make;
    [JsonList ( "model" )]
    public string Model;
    [JsonList ( "icon_svg_path" )]
    public string IconSVGPath;
  }
}

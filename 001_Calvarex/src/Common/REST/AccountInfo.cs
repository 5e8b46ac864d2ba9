using JsonList = Newtonsoft.Json.JsonPropertyAttribute;

namespace Calvarex.Common.REST
{
  /// <summary>
  /// Only the organization name is read from the account JSON; other keys are ignored.
  /// </summary>
  class AccountInfo
  {
    [JsonList ( "organization_name" )]
    public string OrganizationName;
  }
}

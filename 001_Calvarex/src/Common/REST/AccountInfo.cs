/*
 * Holds an organization name read from JSON, filled from the organization_name key.
 */
using Newtonsoft.Json;

namespace Calvarex.Common.REST
{
  class AccountInfo
  {
    [JsonProperty ( "organization_name" )]
    public string OrganizationName;
  }
}

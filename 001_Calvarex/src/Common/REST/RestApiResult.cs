using System.Net;

namespace Calvarex.Common.REST
{
  /// <summary>
  /// Body and headers of one answer from the fleet server.
  /// </summary>
  public class RestApiResult
  {
    public string Response;
    public WebHeaderCollection ResponseHeaders;
  }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Calvarex.ObdeNo.Common;
using Newtonsoft.Json;

namespace Calvarex.Common.REST
{
  /// <summary>
  /// Client of the fleet server's REST API, shared through Instance. The login check is the one
  /// WebServices makes (same event and arguments); every other call sends the account by HTTP
  /// basic authentication. The server's address is a setting: appSettings FleetServerUrl, or
  /// FleetTestServerUrl when the test server is chosen; unset, the fleet server's own www or test
  /// host.
  /// </summary>
  public class RestApi : WebServices
  {
    private const string API_KEY_HEADER = "X-Calbefen-API-Key";
    private const string BASE_STATION_HEADER = "ObdeNo-Base-Station";

    public static string ServerUrl = ConfigurationManager.AppSettings [ "FleetServerUrl" ] ?? "https://www.fleetdata.example/rest-api/";
    public static string TestServerUrl = ConfigurationManager.AppSettings [ "FleetTestServerUrl" ] ?? "https://test.fleetdata.example/rest-api/";

    public static RestApi Instance { get; } = new RestApi ();

    private string mUser;
    private string mPassword;
    private bool mTestServer;

    public string APIKey { get; set; }

    /// <summary>
    /// Sent with every call, so the server knows which base station uploaded a log.
    /// </summary>
    public string BaseStationName { get; set; }

    /// <summary>
    /// Set by GetBSSInfo: this software is older than the server's minimum version.
    /// </summary>
    public bool UploadDisabled { get; private set; }

    /// <summary>
    /// Set by GetBSSInfo: the server offers a newer version than this one.
    /// </summary>
    public bool NewVersionAvailable { get; private set; }

    public static string BaseUrl( bool testServer )
    {
      return testServer ? TestServerUrl : ServerUrl;
    }

    public void SetCredentials( string user, string password, bool testServer )
    {
      mUser = user;
      mPassword = password;
      mTestServer = testServer;
    }

    /// <summary>
    /// Checks the current credentials; the answer comes through ResponseReceived.
    /// </summary>
    public void LoginCheckAsync()
    {
      LoginCheck ( mUser, mPassword, mTestServer );
    }

    public RestApiResult Get( string relativeUrl, Dictionary<string, string> headers )
    {
      return Send ( "GET", relativeUrl, null, null, headers );
    }

    public RestApiResult Post( string relativeUrl, string json, Dictionary<string, string> headers )
    {
      return Send ( "POST", relativeUrl, Encoding.UTF8.GetBytes ( json ), "application/json", headers );
    }

    /// <summary>
    /// The units of the account, each with its current vehicle.
    /// </summary>
    public List<DeviceDBEntity> GetDevices()
    {
      return JsonConvert.DeserializeObject<List<DeviceDBEntity>> ( Get ( "obdeno/", null ).Response );
    }

    /// <summary>
    /// Reads the server's base-station versions and compares this software's version with them.
    /// </summary>
    public BSSInfo GetBSSInfo()
    {
      var info = JsonConvert.DeserializeObject<BSSInfo> ( Get ( "bss_info", null ).Response );
      string version = typeof ( RestApi ).Assembly.GetName ().Version.ToString ( 3 );
      UploadDisabled = BSSInfo.Compare ( version, info.MinimumVersion ) < 0;
      NewVersionAvailable = BSSInfo.Compare ( version, info.CurrentVersion ) < 0;
      return info;
    }

    public RestApiResult UploadLogFile( string serial, string filename, byte[] contents )
    {
      return Send ( "POST", "obdeno/" + serial + "/raw_log_file/" + Uri.EscapeDataString ( filename ), contents, "application/octet-stream", null );
    }

    /// <summary>
    /// Throws a WebException when the server cannot be reached or does not answer with success.
    /// </summary>
    private RestApiResult Send( string method, string relativeUrl, byte[] body, string contentType, Dictionary<string, string> headers )
    {
      var request = (HttpWebRequest)WebRequest.Create ( BaseUrl ( mTestServer ) + relativeUrl );
      request.Method = method;
      if ( mUser != null )
      {
        request.Headers [ "Authorization" ] = "Basic " + Convert.ToBase64String ( Encoding.UTF8.GetBytes ( mUser + ":" + mPassword ) );
      }
      if ( APIKey != null )
      {
        request.Headers [ API_KEY_HEADER ] = APIKey;
      }
      if ( BaseStationName != null )
      {
        request.Headers [ BASE_STATION_HEADER ] = BaseStationName;
      }
      if ( headers != null )
      {
        foreach ( var header in headers )
        {
          request.Headers [ header.Key ] = header.Value;
        }
      }
      if ( body != null )
      {
        request.ContentType = contentType;
        using ( var stream = request.GetRequestStream () )
        {
          stream.Write ( body, 0, body.Length );
        }
      }
      using ( var response = (HttpWebResponse)request.GetResponse () )
      using ( var reader = new StreamReader ( response.GetResponseStream () ) )
      {
        return new RestApiResult { Response = reader.ReadToEnd (), ResponseHeaders = response.Headers };
      }
    }
  }
}

/*
 * Carries minimum and current version strings read from JSON, and orders two dotted version
 * strings by comparing their parts as numbers.
 */
using System;
using Newtonsoft.Json;

namespace Calvarex.Common.REST
{
  public class BSSInfo
  {
    [JsonProperty ( "minimum_version" )]
    public string MinimumVersion;
    [JsonProperty ( "current_version" )]
    public string CurrentVersion;

    // Returns negative if b version number is greater than a
    public static int Compare( string a, string b )
    {
      var aParsed = a.Split(new Char[] { '.' });
      var bParsed = b.Split ( new Char [] { '.' } );

      // Only the first three parts count, each parsed as an integer, so "1.10.0" is greater than
      // "1.9.5". Extra parts are ignored, and fewer than three parts makes the index throw.
      for( int i = 0; i < 3; i++ )
      {
        int aInt = int.Parse ( aParsed[i] );
        int bInt = int.Parse ( bParsed[i] );

        if(aInt < bInt)
        {
          return -1;
        }
        else if(aInt > bInt)
        {
          return 1;
        }
      }

      return 0;
    }

  }
}

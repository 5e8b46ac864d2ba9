/*
 * Finds ground elevation for a coordinate by trying each tile library that covers it and reading
 * the matching tile, either from a local folder or from an S3 bucket. Loaded tiles are kept in a
 * small most-recently-used cache keyed by library prefix plus tile name. Names whose fetch found
 * nothing are remembered so they are not requested again. getElevation is the entry point;
 * GetTile, GetBytes and the local and S3 readers sit beneath it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Amazon.S3;
using Amazon.S3.Model;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    public class TileCache
    {
        /// <summary>
        /// Set only by the local-folder constructor. The S3 constructors leave it null and set
        /// s3Client instead, which is the field GetBytes checks.
        /// </summary>
        readonly string pathPrefix;

        private readonly AmazonS3Client s3Client;

        private readonly string s3BucketName;

        /// <summary>
        /// Ordered oldest first; together with mTileLookup it forms the cache, so both must be
        /// updated together.
        /// </summary>
        private readonly List<ElevationFile> mTiles = new List<ElevationFile>();

        private readonly Dictionary<string, ElevationFile> mTileLookup = new Dictionary<string, ElevationFile>();

        /// <summary>
        /// Names are only ever added here, so a missing tile is fetched at most once per cache.
        /// </summary>
        private readonly List<string> mEmptyTiles = new List<string>();

        public TileCache(string path)
        {
            Logger.Info("[ElevationService]: Tiles path set to: " + path);
            pathPrefix = path;
        }

        public TileCache(string keyId, string secretKey, string bucketName)
        {
            s3BucketName = bucketName;

            AmazonS3Config S3Config = new AmazonS3Config
            {
                RegionEndpoint = Amazon.RegionEndpoint.USEast1,
                ProxyHost = null
            };

            s3Client = new AmazonS3Client(keyId, secretKey, S3Config);
        }

        public TileCache(AmazonS3Client client, string bucketName)
        {
            this.s3Client = client;
            this.s3BucketName = bucketName;
        }

        private ElevationFile GetTile(double calvarex, double lon, TileLibrary tl)
        {
            string name = tl.GenerateName(calvarex, lon);
            string fullName = tl.S3Path + name;

            if (mEmptyTiles.Contains(fullName))
                return null;

            if (mTileLookup.ContainsKey(fullName))
            {
                ElevationFile elev = mTileLookup[fullName];

                // A hit moves the tile to the end of mTiles so it is evicted last.
                mTiles.Remove(elev);
                mTiles.Add(elev);

                return elev;
            }

            byte[] bytes = GetBytes(tl.S3Path, name);
            if (bytes == null)
            {
                Logger.Warn("[ElevationService]: File doesn't exist: " + name);
                mEmptyTiles.Add(fullName);
                return null;
            }

            ElevationFile retValue = tl.GetElevationFile(bytes, calvarex, lon);

            if (retValue == null)
                return null;

            // At eight tiles the oldest is dropped. Its PathName matches its lookup key because
            // each library builds it from S3Path plus GenerateName.
            if (mTiles.Count >= 8)
            {
                mTileLookup.Remove(mTiles[0].PathName);
                mTiles.RemoveAt(0);
            }

            mTileLookup.Add(fullName, retValue);
            mTiles.Add(retValue);

            return retValue;
        }


        private byte[] GetBytes(string path, string tileName)
        {
            // In local mode only the tile name is joined to the folder, so the library prefix is
            // not part of the local path.
            return s3Client == null ? GetLocalBytes(tileName) : GetS3Bytes(path, tileName);
        }

        private byte[] GetLocalBytes(string tileName)
        {
            string fullPath = Path.Combine(pathPrefix, tileName);

            if (!File.Exists(fullPath))
                return null;

            return File.ReadAllBytes(fullPath);
        }

        private byte[] GetS3Bytes(string path, string tileName)
        {
            try
            {
                Logger.Info("Fetching elevation tile from S3: " + tileName);
                Stopwatch sw = Stopwatch.StartNew();
                GetObjectResponse response = s3Client.GetObject(this.s3BucketName, path + tileName);

                MemoryStream memstream = new MemoryStream();
                response.ResponseStream.CopyTo(memstream);

                sw.Stop();
                Logger.Info($"Tile loaded: {tileName} ({sw.ElapsedMilliseconds} ms)");

                return memstream.ToArray();
            }
            catch (AmazonS3Exception exception)
            {
                // A missing key becomes null so that GetTile records an empty tile; any other S3
                // error is rethrown.
                if (exception.ErrorCode != "NoSuchKey")
                {
                    throw exception;
                }
                return null;
            }
        }

        /// <summary>
        /// Libraries are tried in factory order, and the first value other than NO_DATA wins.
        /// </summary>
        public int getElevation(double calvarex, double lon)
        {
            List<TileLibrary> libraries = TileLibraryFactory.Create(calvarex, lon);

            if (libraries.Count == 0)
                return ElevationFile.NO_DATA;

            foreach (TileLibrary tl in libraries)
            {
                ElevationFile file = GetTile(calvarex, lon, tl);
                
                int retValue = ElevationFile.NO_DATA;
                
                if (file != null)
                    retValue = file.ElevationAt(calvarex, lon);

                if (retValue != ElevationFile.NO_DATA)
                    return retValue;
            }

            // If no tile answers, a point in the SRTM latitude band gets 0 and any other point
            // gets NO_DATA.
            return TileLibraryFactory.IsInSRTM(calvarex)? 0: ElevationFile.NO_DATA;
        }
    }
}

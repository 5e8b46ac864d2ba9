/*
 * Holds a list of permitted strings read one per line from a file. The file is loaded on first use
 * and reloaded whenever its last-write time is later than the last read. Check and
 * GetWhitelistMessage both call LazyLoad first. A missing file gives an empty list, which permits
 * nothing, and a file that disappears after loading leaves the previous contents in place.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
namespace Calvarex.ObdeNo.Common.Utilities
{
    /// <summary>
    /// "Lazy Loads" a whitelist of permitted values. If the file is changed it will be automatically 
    /// reloaded. Good for checking whether a certain ION100 should be permitted to export etc.
    /// </summary>
    public class Whitelist
    {
        string mPath;
        /// <summary>
        /// This starts at construction time, so a file first created after construction is still
        /// picked up when it is later written.
        /// </summary>
        DateTime mLastReadTime = DateTime.Now;
        List<string> mExportWhitelist;

        public Whitelist(string path)
        {
            mPath = path;
        }

        public bool Check(string serial)
        {
            LazyLoad();
            // The match is exact and case-sensitive against untrimmed lines.
            return mExportWhitelist.Contains(serial);
        }

        public string GetWhitelistMessage()
        {
            LazyLoad();
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach(string s in mExportWhitelist)
            {
                // Entries are joined with ", ", so A, B and C give "A, B, C".
                sb.Append(first ? "" : ", ");
                first = false;
                sb.Append(s);
            }
            return sb.ToString();
        }

        private bool LazyLoad()
        {
            if(mExportWhitelist == null)
            {
                if(File.Exists(mPath))
                {
                    Load();
                }
                else
                {
                    mExportWhitelist = new List<string>();
                }
                // The return value reports whether a load or reset happened.
                return true;
            }
            else if(File.Exists(mPath) && File.GetLastWriteTime(mPath) > mLastReadTime)
            {
                Load();
                return true;
            }
            return false;
        }

        private void Load()
        {
            string[] lines = File.ReadAllLines(mPath);
            mExportWhitelist = new List<string>(lines);
            // Both this time and File.GetLastWriteTime are local times, so they can be compared
            // directly.
            mLastReadTime = DateTime.Now;
        }

    }
}

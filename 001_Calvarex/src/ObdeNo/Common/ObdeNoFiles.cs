/*
 * IONFile holds one file-listing entry. ObdeNoFiles collects these entries and keeps two counters
 * for read-progress events: Add adds each file's size to the total, and Add2Progress adds bytes
 * read. SendProgress reports both counters. ResetProgess zeroes the counters but leaves files_
 * unchanged.
 */
using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common 
{
    public class IONFile
    {
        public string filename;
        public string fullpath = null;      // Currently only used when reading locally stored log
        public int size;
        public int year;
        public int month;
        public int day;
        public int hour;
        public int minute;
        public int second;
    }

    public class ObdeNoFiles
    {
        internal List<IONFile> files_ = new List<IONFile>();

        private int progress_;
        private int totalBytes_;

        internal void ResetProgess()
        {
            progress_ = 0;
            totalBytes_ = 0;
        }
        internal void Add2Progress(int count)
        {
            progress_ += count;
        }
        /// <summary>
        /// The event id is built as method.serial.Read, and the file name is always reported as
        /// "Unknown".
        /// </summary>
        internal void SendProgress(String method, String serial)
        {
            String filename = "Unknown";
            EventRouter.Instance.FireGeneric(eventTypeIds.progress, new ProgressData(method + "." + serial + ".Read", filename, progress_, totalBytes_));
        }
        internal void Add(IONFile ion)
        { 
            files_.Add(ion);
            totalBytes_ += ion.size;
        }
    }
}

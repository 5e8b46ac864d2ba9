/*
 * Manages lock files in a folder, where a lock is any file whose name ends in ".lock".
 * CreateLockFile adds a one-byte lock, either plain or with an id prefix, and DeleteLockFile
 * removes one. CreateFileSystemWatcher must be called first: it stores the callback, clears a
 * leftover plain lock and starts watching for deletions. When a lock file is deleted and its
 * folder holds no other lock files, the callback's LockRemoved is called.
 */
using System;
using System.IO;


namespace Calvarex.ObdeNo.Common
{
	public class DirLock
		{
		private string lockFolder_ = string.Empty;

		private FileSystemWatcher fileWatcher_ = null;
		IDirLock idirLock_;
		private const string LOCKFILE = ".lock";

		internal bool CreateFileSystemWatcher(IDirLock idl, string watchFolder)
		{
			try
			{
				idirLock_ = idl;
				lockFolder_ = watchFolder;
				// A second call still replaces the callback and the folder, but it keeps the first
				// watcher and returns false.
				if (fileWatcher_ != null)
					return false;		// already created

				DeleteLockFile();

				fileWatcher_ = new FileSystemWatcher();
				fileWatcher_.Deleted += FileDeleted;
				fileWatcher_.Path = watchFolder;
				// Path.GetFileName leaves "*.lock" unchanged, so any file ending in .lock matches,
				// with or without an id prefix.
				fileWatcher_.Filter = Path.GetFileName("*" + LOCKFILE);
				fileWatcher_.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
				fileWatcher_.EnableRaisingEvents = true;
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error("CreateFileSystemWatcher() " + ex);
				return false;
			}
		}
		//============================================
		//============================================
		//============================================
		internal string LockFolder
		{
			set
			{
				// Changing the folder clears only the plain lock file there; locks with an id
				// prefix stay.
				lockFolder_ = value;
				DeleteLockFile();
			}
		}
		//============================================
		//============================================
		//============================================
		internal void CreateLockFile(string esn = null)
		{
			string path = lockFolder_ + "\\" + LOCKFILE;
			if(esn != null)
				path = lockFolder_ + "\\" + esn + LOCKFILE;
			try
			{
				if (!File.Exists(path))
					Util.Save2Disk(path, new byte[]{0});
			}
			catch(Exception ex)
			{
				Logger.Error("CreateLockFile() " + ex);
			}
		}
		//============================================
		//============================================
		//============================================
		internal bool DeleteLockFile(string esn = null)
		{
			string path = lockFolder_ + "\\" + LOCKFILE;
			if (esn != null)
				path = lockFolder_ + "\\" + esn + LOCKFILE;
			try
			{
				if (File.Exists(path))
					File.Delete(path);
				return true;
			}
			catch(Exception ex)
			{
				Logger.Error("Failed to delete lock file: " + path + "; " + ex);
				return false;
			}
		}
		//============================================
		//============================================
		//============================================
		public void FileDeleted(object source, FileSystemEventArgs e)
		{
			try
			{
				if (idirLock_ != null)
				{
					if (e.FullPath.EndsWith(LOCKFILE))
					{
						// The folder is the text before the last backslash. For example,
						// C:\data\A12.lock gives C:\data, which is then checked so that
						// LockRemoved fires only when no lock is left.
						string folder = e.FullPath.Substring(0, e.FullPath.LastIndexOf("\\"));
						if(!Locked(folder))
							idirLock_.LockRemoved();						
					}
				}
			} 
			catch (Exception ex)
			{
				Logger.Error("FileDeleted("+e.FullPath+") folder: "+lockFolder_+", path: "+e.FullPath+" " + ex);
			}
		}
		//============================================
		//============================================
		//============================================
		internal bool Locked(string path)
		{
			try
			{
				DirectoryInfo dInfo = new DirectoryInfo(path);
				FileInfo[] files = dInfo.GetFiles("*" + LOCKFILE);
				if (files != null && files.Length > 0)
					return true;
			}
			catch (Exception ex)
			{
				Logger.Error("Locked("+path+") folder: "+lockFolder_ + ex);
			}
			// Also returns false when the folder cannot be listed, because the error is only
			// logged.
			return false;
		}
	}
}

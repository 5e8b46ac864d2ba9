/*
 * Holds a process-wide project folder: the common application data folder, then "Harbor
 * Instruments", then the project name. Setting Project creates that folder if it is missing and
 * then passes the name to the logger. Until Project is set, ProjectRoot gives the relative current
 * folder.
 */
using System;
using System.IO;
//===============================================================
namespace Calvarex.ObdeNo.Common
{
	public class CalvarexApplication
	{
		static string projectRoot_ = null;
		static string projectName_;

		public static string ProjectRoot
		{
			get { return(projectRoot_ == null) ? @".\" : projectRoot_; }
		}

		public static string Project
		{
			set
			{
				SetProjectRoot(value);
				Logger.SetSpecialProject(value, false, false);
			}
		}
		
		public static string ProjectName
		{
			get { return projectName_; }
			set { projectName_ = value; }
		}
		static void SetProjectRoot(string project)
		{
			try
			{
				projectName_ = project;
				projectRoot_ = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				projectRoot_ += @"\Harbor Instruments\" + project;
				if(!Directory.Exists(projectRoot_))
					Directory.CreateDirectory(projectRoot_);
			}
			catch(Exception ex)
			{
				Logger.Error("SetProjectRoot() " + ex);
				// If building or creating the folder fails, any path built later from ProjectRoot
				// starts at the drive root.
				projectRoot_ = @"C:\";
			}
		}
	}
}

using System.Reflection;

// Read by App.VersionString and by ExceptionDialog's report header.
[assembly: AssemblyTitle("CalvarexObdeNoWinClient")]
[assembly: AssemblyProduct("ObdeNo Base Station Client")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

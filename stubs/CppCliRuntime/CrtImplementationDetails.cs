// Stand-in for the C++/CLI runtime types that the module start-up code in
// 007_part/src/Module1.cs names (compiled into 007 by Part.csproj). Outside code: the
// Visual C++ runtime supplied them to the mixed-mode assembly. Written from Module1's use.
using System;
using System.Collections.Generic;

namespace CrtImplementationDetails
{
	/// <summary>How far one start-up stage of the module has run.</summary>
	internal static class Progress
	{
		internal enum State
		{
			NotStarted,
			Started,
			Completed
		}
	}

	/// <summary>Holds the GC handle of the start-up message, as GcRoot does.</summary>
	internal struct LanguageSupport
	{
		internal GcRoot root;
	}

	/// <summary>A GC handle kept in 32 bits, as Module1 reads and writes it.</summary>
	internal struct GcRoot
	{
		internal int handle;
	}

	/// <summary>Names this module for typeof(ThisModule).Module.</summary>
	internal sealed class ThisModule
	{
	}

	internal class ModuleLoadException : Exception
	{
		public ModuleLoadException(string message) : base(message)
		{
		}

		public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>A failure while unwinding a failed load, kept beside the first exception.</summary>
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
		{
			NestedException = nestedException;
		}

		public Exception NestedException { get; }
	}

	/// <summary>Runs the registered handlers, last first, when the domain unloads or the process exits.</summary>
	internal sealed class ModuleUninitializer
	{
		internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

		readonly List<EventHandler> handlers = new List<EventHandler>();

		ModuleUninitializer()
		{
			AppDomain.CurrentDomain.DomainUnload += Uninitialize;
			AppDomain.CurrentDomain.ProcessExit += Uninitialize;
		}

		internal void AddHandler(EventHandler handler)
		{
			lock (handlers)
			{
				handlers.Add(handler);
			}
		}

		void Uninitialize(object source, EventArgs arguments)
		{
			EventHandler[] toRun;
			lock (handlers)
			{
				toRun = handlers.ToArray();
				handlers.Clear();
			}
			for (int i = toRun.Length - 1; i >= 0; i--)
			{
				toRun[i](source, arguments);
			}
		}
	}
}

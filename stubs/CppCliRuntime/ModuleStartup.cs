// Stand-in for the C++/CLI runtime members that the compiler put into the module class
// beside the start-up code of 007_part/src/Module1.cs (state flags, domain handle, exit lists).
// Outside code, written from Module1's use; nothing in the project starts the module this way.
using System;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

internal partial class Module1
{
	// uint.MaxValue: no native DllMain has run, so managed code is safe.
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	internal static __enative_startup_state __native_startup_state;
	internal static bool defaultDomainInitializedNative;
	internal static bool defaultDomainInitializedPerProcess;
	internal static bool dllProcessDetachStarted;
	internal static bool initializedNativeFromCctor;
	internal static int defaultDomainCount;

	internal static unsafe delegate*<void>* __onexitbegin_m;
	internal static unsafe delegate*<void>* __onexitend_m;
	internal static uint __exit_list_size_m;

	internal static bool IsDllProcessAttach()
	{
		return __native_dllmain_reason == 1u;
	}

	internal static bool IsLegacyDllMainCalledForProcessAttach()
	{
		return __native_vcclrit_reason == 1u;
	}

	internal static void ThrowRuntimeWrappedHelper()
	{
		throw new ModuleLoadException("The default appdomain could not be initialized.");
	}

	/// <summary>Marks every start-up stage done and registers the unload handler.</summary>
	internal static unsafe void _initialize(LanguageSupport* a)
	{
		isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
		initializedVtables = Progress.State.Completed;
		initializedNative = Progress.State.Completed;
		initializedPerProcess = Progress.State.Completed;
		initializedPerAppDomain = Progress.State.Completed;
		if (isDefaultDomain)
		{
			defaultDomainInitializedNative = true;
			defaultDomainInitializedPerProcess = true;
		}
		initialized = 1;
		RegisterUnloadEvents(a);
	}

	internal static unsafe void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	internal static unsafe void _exit_callback()
	{
		RunExitList(ref __onexitbegin_m, ref __onexitend_m);
	}

	/// <summary>Calls the registered exit functions, last first, then frees the list.</summary>
	static unsafe void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end)
	{
		if (begin == null)
		{
			return;
		}
		delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
		delegate*<void>* last = (delegate*<void>*)DecodePointer(end);
		while (--last >= first)
		{
			if (*last != null)
			{
				(*last)();
			}
		}
		Marshal.FreeHGlobal((IntPtr)first);
		begin = null;
		end = null;
	}

	internal static unsafe void _doExit()
	{
		_exit((void*)null);
	}

	internal static unsafe void _allocDomain(object value)
	{
		db = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal static unsafe object _getDomainObject()
	{
		return db == null ? null : GCHandle.FromIntPtr(new IntPtr(db)).Target;
	}

	internal static unsafe void _deleteDomain()
	{
		if (db != null)
		{
			GCHandle.FromIntPtr(new IntPtr(db)).Free();
			db = null;
		}
	}
}

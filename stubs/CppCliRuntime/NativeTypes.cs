// Stand-in for the native (global) types of the Visual C++ runtime that 007_part/src/Module1.cs
// names. Outside code; only the layout Module1 relies on.
using System;

/// <summary>The native GUID layout: a 4-byte field, two 2-byte fields, then 8 bytes.</summary>
internal unsafe struct _GUID
{
	public uint Data1;
	public ushort Data2;
	public ushort Data3;
	public fixed byte Data4[8];
}

/// <summary>The exception and context records handed to an unwind filter.</summary>
internal struct _EXCEPTION_POINTERS
{
	public IntPtr ExceptionRecord;
	public IntPtr ContextRecord;
}

/// <summary>Whether the native runtime of the module has been started.</summary>
internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}

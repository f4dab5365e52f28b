/*
 * Interop struct whose Create factory presets Size to its own marshaled byte size; other fields
 * stay zeroed.
 */
using System;
using System.Runtime.InteropServices;

internal struct InteropHeader
{
	public int Size;
	public IntPtr Handle;
	public int Flags;
	public int Count;
	public EdgeRect Bounds;
	public IntPtr Pointer;
	public static InteropHeader Create()
	{
		return new InteropHeader
		{
			Size = Marshal.SizeOf(typeof(InteropHeader))
		};
	}
}

using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

internal static class NativeLoader
{
	private static readonly object syncRoot = new object();

	private static bool loaded;

	[DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr LoadLibraryEx(string fileName, IntPtr reserved, uint flags);

	internal static string ProcessArchitecture()
	{
		if (!Environment.Is64BitProcess)
		{
			return "x86";
		}
		return "x64";
	}

	/// <summary>
	/// Double-checked locking: the unlocked check skips the lock after the first successful load,
	/// and the second check stops two threads loading at once.
	/// </summary>
	public static void EnsureNativeLoaded()
	{
		if (loaded)
		{
			return;
		}
		lock (syncRoot)
		{
			if (loaded)
			{
				return;
			}
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", ProcessArchitecture(), "native/sqlite3.dll");
			// Flag 8 is LOAD_WITH_ALTERED_SEARCH_PATH, so the DLL's own folder is searched for its
			// dependencies.
			if (LoadLibraryEx(path, IntPtr.Zero, 8u) == IntPtr.Zero)
			{
				Win32Exception ex = new Win32Exception(Marshal.GetLastWin32Error());
				DiagnosticLog.LogWarning("Could not load {$path}: {$message}", new object[2] { path, ex.Message });
				throw new DllNotFoundException("Could not load " + path + ": " + ex.Message, ex);
			}
			DiagnosticLog.LogFormat("Loaded {$path}", new object[1] { path });
			// Set only after a successful load, so a failed attempt is retried on the next call.
			loaded = true;
		}
	}
}

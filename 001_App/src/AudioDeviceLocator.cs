using NAudio.CoreAudioApi;
using System;
using System.Linq;

internal static class AudioDeviceLocator
{
	public static string GetCaptureDeviceName(string friendlyName, string deviceId)
	{
		return GetDeviceName(DataFlow.Capture, friendlyName, deviceId);
	}

	public static string GetRenderDeviceName(string friendlyName, string deviceId)
	{
		return GetDeviceName(DataFlow.Render, friendlyName, deviceId);
	}

	private static string GetDeviceName(DataFlow flow, string friendlyName, string deviceId)
	{
		return FindDevice(flow, friendlyName, deviceId)?.FriendlyName;
	}

	/// <summary>
	/// Lookup order is device ID, then exact friendly name among active endpoints, then the default
	/// Communications endpoint, then the default Console endpoint; returns null only if all four
	/// fail.
	/// </summary>
	public static MMDevice FindDevice(DataFlow flow, string friendlyName, string deviceId)
	{
		MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
		if (!string.IsNullOrEmpty(deviceId))
		{
			try
			{
				return enumerator.GetDevice(deviceId);
			}
			catch
			{
				DiagnosticLog.LogWarning("MMDeviceEnumerator.GetDevice $id failed. Falling back to friendly name", new object[1] { deviceId });
			}
		}
		if (!string.IsNullOrEmpty(friendlyName))
		{
			try
			{
				// First throws when no active endpoint matches, which is what drops through to the
				// default-device fallbacks.
				return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).ToList().First(ep => ep.FriendlyName == friendlyName);
			}
			catch (Exception)
			{
				DiagnosticLog.LogWarning("MMDeviceEnumerator.GetDevice $filename failed. Falling back to default device", new object[1] { friendlyName });
			}
		}
		try
		{
			return enumerator.GetDefaultAudioEndpoint(flow, Role.Communications);
		}
		catch (Exception)
		{
			DiagnosticLog.LogWarning("_mmDeviceEnumerator.GetDefaultAudioEndpoint Multimedia failed. Falling back to communications role", new object[0]);
		}
		try
		{
			return enumerator.GetDefaultAudioEndpoint(flow, Role.Console);
		}
		catch (Exception)
		{
			DiagnosticLog.LogWarning("_mmDeviceEnumerator.GetDefaultAudioEndpoint Console failed", new object[0]);
		}
		return null;
	}

	/// <summary>
	/// Unlike FindDevice, never falls back to a default device and returns null when no active
	/// match exists.
	/// </summary>
	public static MMDevice TryFindActiveDevice(DataFlow flow, string friendlyName, string deviceId)
	{
		MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
		if (!string.IsNullOrEmpty(deviceId))
		{
			try
			{
				MMDevice device = enumerator.GetDevice(deviceId);
				// A device found by ID but not active is skipped, and the friendly-name search is
				// tried next.
				if (device.State == DeviceState.Active)
				{
					return device;
				}
			}
			catch
			{
			}
		}
		if (!string.IsNullOrEmpty(friendlyName))
		{
			try
			{
				return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).FirstOrDefault(ep => ep.FriendlyName == friendlyName);
			}
			catch
			{
			}
		}
		return null;
	}

	public static MMDevice GetDefaultDevice(DataFlow flow, Role role)
	{
		try
		{
			return new MMDeviceEnumerator().GetDefaultAudioEndpoint(flow, role);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Communications is checked before Console, so a device that is default for both roles reports
	/// Communications.
	/// </summary>
	public static Role? FindRoleByDeviceId(DataFlow flow, string deviceId)
	{
		Role[] roles = new Role[2] { Role.Communications, Role.Console };
		foreach (Role role in roles)
		{
			if (GetDefaultDevice(flow, role)?.ID == deviceId)
			{
				return role;
			}
		}
		return null;
	}
}

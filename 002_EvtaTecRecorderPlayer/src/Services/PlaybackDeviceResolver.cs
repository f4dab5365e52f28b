using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EvtaTec.RecorderPlayer.Services
{
    /// <summary>
    /// Finds the WaveOut device number of a playback endpoint. WinMM knows devices only by number
    /// and by a product name cut to 31 characters, so the endpoint's friendly name is matched
    /// against those names.
    /// </summary>
    internal static class PlaybackDeviceResolver
    {
        /// <returns>The device number, or -1 (the Windows default) for an empty id or a device that is not connected.</returns>
        public static int Resolve(string endpointId)
        {
            if (string.IsNullOrEmpty(endpointId)) return -1;
            try
            {
                string name;
                using (var enumerator = new MMDeviceEnumerator())
                using (var device = enumerator.GetDevice(endpointId))
                {
                    if (device.State != DeviceState.Active) return -1;
                    name = device.FriendlyName;
                }
                for (int n = 0; n < waveOutGetNumDevs(); n++)
                {
                    if (waveOutGetDevCaps((IntPtr)n, out WaveOutCapabilities caps, Marshal.SizeOf<WaveOutCapabilities>()) != 0) continue;
                    string product = caps.ProductName;
                    if (!string.IsNullOrEmpty(product) && name.StartsWith(product, StringComparison.OrdinalIgnoreCase))
                        return n;
                }
            }
            catch (Exception)
            {
                // An unknown endpoint or no audio system: the default device is used.
            }
            return -1;
        }

        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int waveOutGetDevCaps(IntPtr deviceId, out WaveOutCapabilities caps, int size);
    }
}

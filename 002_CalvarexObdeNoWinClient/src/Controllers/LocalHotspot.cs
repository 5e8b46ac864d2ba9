using System.Diagnostics;

namespace Calvarex.ObdeNo.WinClient.Controllers
{
    /// <summary>
    /// The base station's own Wi-Fi hotspot that the units join: the Windows hosted network, driven
    /// through netsh.
    /// </summary>
    public class LocalHotspot
    {
        public void Start()
        {
            Netsh("wlan start hostednetwork");
        }

        public void Stop()
        {
            Netsh("wlan stop hostednetwork");
        }

        public void SetSSID(string ssid, string passKey)
        {
            Netsh("wlan set hostednetwork mode=allow ssid=\"" + ssid + "\" key=\"" + passKey + "\"");
        }

        private static void Netsh(string arguments)
        {
            var startInfo = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
                process.WaitForExit();
        }
    }
}

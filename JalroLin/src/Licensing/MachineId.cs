using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalroLin.Licensing
{
    /// <summary>
    /// A stable id of this PC that a licence is bound to. It is a hash of the operating system's
    /// own machine id, so the raw id never leaves the PC (the privacy report says "machine id (hash)").
    /// </summary>
    public static class MachineId
    {
        private static string _current;

        /// <summary>32 lower-case hex characters; the same on every call and every start.</summary>
        public static string Current()
        {
            if (_current != null) return _current;
            var raw = OperatingSystem.IsWindows() ? WindowsMachineGuid() : UnixMachineId();
            // Without an OS id the host name is the last stable thing left.
            if (string.IsNullOrWhiteSpace(raw)) raw = "host:" + Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("JalroLin machine id\n" + raw.Trim().ToLowerInvariant()));
                return _current = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
            }
        }

        /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, read from the 64-bit view.</summary>
        private static string WindowsMachineGuid()
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return key?.GetValue("MachineGuid") as string;
            }
            catch (Exception) { return null; }
        }

        /// <summary>systemd's /etc/machine-id, or D-Bus's copy of it.</summary>
        private static string UnixMachineId()
        {
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim();
                        if (id.Length > 0) return id;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }
    }
}

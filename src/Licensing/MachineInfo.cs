/*
 * Supplies machine details for licensing without throwing: an install path from the local-machine
 * registry and the host name, each with a fallback.
 */
using System;
using Microsoft.Win32;

namespace Licensing
{
    internal static class MachineInfo
    {
        public static string? InstallLocation
        {
            get
            {
                try
                {
                    // Requesting the 64-bit view makes a 32-bit process read the same location as
                    // a 64-bit one.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey? key = baseKey.OpenSubKey(App.Strings.StringTable.StringEntry63()))
                    {
                        string? value = key?.GetValue(App.Strings.StringTable.StringEntry64()) as string;
                        // Blank values count as absent, so callers get null or a non-blank path.
                        return string.IsNullOrWhiteSpace(value) ? null : value;
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        public static string HostName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return App.Strings.StringTable.StringEntry65();
            }
        }
    }
}

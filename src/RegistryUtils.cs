using System;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    public static class RegistryUtils
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Creates subKey under the hive's view if needed and writes the value there. Returns false,
        /// with the reason logged, when the write fails or the platform has no registry.
        /// </summary>
        public static bool SetRegistryValue(string subKey, string name, object value, RegistryValueKind kind, RegistryHive hive, RegistryView view)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.CreateSubKey(subKey);
                key.SetValue(name, value, kind);
                return true;
            }
            catch (Exception e)
            {
                _log.Error($"Failed setting registry value {name} under {hive}\\{subKey}: {e.Message}");
                return false;
            }
        }
    }
}

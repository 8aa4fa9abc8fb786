// Stand-in for the service's registry access (IRegistryUtils). The Windows registry is a host that
// these machines lack, so FolderRegistryUtils keeps it in a folder: a key is a folder, a binary
// value a file named after the value ("(default)" for the unnamed one).
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    public interface IRegistryUtils
    {
        object? GetRegistryValue(string keyPath, string? valueName, object? defaultValue, RegistryHive hive);
        void DeleteSubKey(string keyPath, bool throwOnMissingSubKey, RegistryHive hive);
    }

    public class FolderRegistryUtils(string rootDir) : IRegistryUtils
    {
        public object? GetRegistryValue(string keyPath, string? valueName, object? defaultValue, RegistryHive hive)
        {
            var valuePath = Path.Combine(KeyDir(keyPath, hive), valueName ?? "(default)");
            return File.Exists(valuePath) ? File.ReadAllBytes(valuePath) : defaultValue;
        }

        public void DeleteSubKey(string keyPath, bool throwOnMissingSubKey, RegistryHive hive)
        {
            var keyDir = KeyDir(keyPath, hive);
            if (Directory.Exists(keyDir))
            {
                Directory.Delete(keyDir, true);
            }
            else if (throwOnMissingSubKey)
            {
                throw new ArgumentException($"Registry key {keyPath} does not exist");
            }
        }

        /// <summary>
        /// Where a key lives: the host writes a value there as the installer would.
        /// </summary>
        public string KeyDir(string keyPath, RegistryHive hive) =>
            Path.Combine([rootDir, hive.ToString(), .. keyPath.Split('\\').Where(part => part.Length > 0)]);
    }
}

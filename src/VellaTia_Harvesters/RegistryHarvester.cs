/*
 * Finds the hive whose name starts the file name, opens the rest as a subkey and joins its values,
 * or returns null when either is missing.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace VellaTia.Harvesters
{
    /// <summary>
    /// Reads the values of a registry key, one name=value a line
    /// </summary>
    public class RegistryHarvester : Harvester
    {
        private static readonly RegistryKey[] Roots = { Registry.LocalMachine, Registry.CurrentUser, Registry.ClassesRoot, Registry.Users, Registry.CurrentConfig };

        protected override string Harvest(string address, string fileName)
        {
            // The trailing backslash in the test means a bare hive name gives null;
            // HKEY_CURRENT_USER\Software\X opens Software\X under CurrentUser.
            var root = Roots.FirstOrDefault(r => fileName.StartsWith(r.Name + "\\", StringComparison.OrdinalIgnoreCase));
            using (var key = root == null ? null : root.OpenSubKey(fileName.Substring(root.Name.Length + 1)))
            {
                return key == null ? null : string.Join(Environment.NewLine, key.GetValueNames().Select(n => n + "=" + key.GetValue(n)).ToArray());
            }
        }
    }
}

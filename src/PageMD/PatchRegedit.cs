/*
 * Stores one folder path as the FolderPath value under HKEY_CURRENT_USER\Software\PelraRa. Saving
 * creates the key when it is absent and overwrites the value, while loading returns null when the
 * key or the value is missing or the value is not a string.
 */
using Microsoft.Win32;

namespace PelraRa.Main.PageMD
{
    class PatchRegedit
    {
        private const string KeyPath = @"Software\PelraRa";
        private const string ValueName = "FolderPath";

        public static void SaveFolderPathToRegistry(string folderPath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(ValueName, folderPath);
            }
        }

        public static string LoadFolderPathFromRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key?.GetValue(ValueName) as string;
            }
        }
    }
}

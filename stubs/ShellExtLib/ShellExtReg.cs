// Stand-in for the registration helper of a shell context-menu handler: writes and removes
// HKEY_CLASSES_ROOT\<file type>\shellex\ContextMenuHandlers\{CLSID}, whose default value is the
// handler's friendly name, the key Explorer reads to load the handler for that file type.
using System;
using Microsoft.Win32;

namespace CSShellExtContextMenuHandler
{
    public static class ShellExtReg
    {
        static string KeyName(Guid clsid, string fileType)
        {
            if (clsid == Guid.Empty)
                throw new ArgumentException("clsid must not be empty");
            if (String.IsNullOrEmpty(fileType))
                throw new ArgumentException("fileType must not be null or empty");
            return String.Format(@"{0}\shellex\ContextMenuHandlers\{1}", fileType, clsid.ToString("B"));
        }

        public static void RegisterShellExtContextMenuHandler(Guid clsid, string fileType, string friendlyName)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(KeyName(clsid, fileType)))
            {
                key.SetValue(null, friendlyName);
            }
        }

        public static void UnregisterShellExtContextMenuHandler(Guid clsid, string fileType)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(KeyName(clsid, fileType), false);
        }
    }
}

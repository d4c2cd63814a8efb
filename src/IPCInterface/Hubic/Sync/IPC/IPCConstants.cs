/*
 * Combines a per-user port name and an object name into the URL of the shell extension object.
 */
using System;

namespace Telmeria.Hubic.Sync.IPC
{
    public static class IPCConstants
    {
        public static readonly string PORT_NAME = "Telmeria.Hubic.Sync.IPC:" + Environment.UserName;
        public static readonly string SHELLEXT_OBJECT_NAME = "ShellExtensionIPC";

        public static readonly string SHELLEXT_URL = "ipc://" + PORT_NAME + "/" + SHELLEXT_OBJECT_NAME;        
    }
}

// Stand-in for the WiX DTF CustomActionAttribute (Microsoft.Deployment.WindowsInstaller), which no
// package registry serves: it only marks a method as a custom-action entry point for the host.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// Marks a public static method taking a Session and returning an ActionResult as a custom
    /// action the installer may call by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}

// Stand-in for the WiX DTF ActionResult enum (Microsoft.Deployment.WindowsInstaller): the result a
// custom action hands back to the installer. Only the member the callers use.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success = 0
    }
}

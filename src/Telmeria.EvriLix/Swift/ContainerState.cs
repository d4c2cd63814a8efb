/*
 * Container states; Unknown comes first, so it is the default value.
 */
namespace Telmeria.EvriLix.Swift
{
    internal enum ContainerState
    {
        Unknown,
        Valid,
        Invalid,
    }
}

/*
 * Contract for objects that can be put back into their reset state.
 */
namespace Telmeria.Hubic.Sync.Option
{
    interface IResettable
    {
        void Reset();
    }
}

/*
 * Manages a fixed pool of slots, where the first largeOpsSlots slots carry the LargeOpSlot
 * attribute. TakeSlot claims the lowest free slot under a lock and returns its attributes, without
 * Free, together with a handle whose disposal frees that slot. It returns null when no slot is
 * free. Because the search starts at index 0, large-operation slots are handed out first.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    class SlotCollection
    {
        [Flags]
        public enum SlotAttributes
        {
            NoAttribute = 0,
            Free = 1 << 0,
            LargeOpSlot = 1 << 1
        }

        public int SlotCount { get { return _slots.Length; } }
        public bool HasFreeSlot { get { return _slots.Any(s => s.HasFlag(SlotAttributes.Free)); } }

        public SlotCollection(int slots, int largeOpsSlots)
        {
            _slots = new SlotAttributes[slots];
            for (int i = 0; i < slots; i++)
            {
                // For example, slots = 3 and largeOpsSlots = 1 give [Free|LargeOpSlot, Free,
                // Free].
                _slots[i] = SlotAttributes.Free | (i < largeOpsSlots ? SlotAttributes.LargeOpSlot : 0);
            }
        }

        public Tuple<SlotAttributes, IDisposable> TakeSlot()
        {
            lock (_slots)
            {
                for (int i = 0; i < _slots.Length; i++)
                {
                    SlotAttributes slot = _slots[i];
                    if (slot.HasFlag(SlotAttributes.Free))
                    {
                        slot &= ~SlotAttributes.Free;
                        _slots[i] = slot;
                        // The method returns as soon as it creates the closure, so the captured
                        // loop variable i keeps this slot's index. Disposing the handle a second
                        // time only sets Free again.
                        return Tuple.Create(slot, Disposable.Create(() => FreeSlot(i)));
                    }
                }
            }

            return null;
        }

        void FreeSlot(int i)
        {
            lock (_slots)
            {
                _slots[i] = _slots[i] | SlotAttributes.Free;
            }
        }
        
        SlotAttributes[] _slots;
    }
}

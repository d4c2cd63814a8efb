/*
 * Places a SetSyncTag change ahead of a change when the container of its source or destination has
 * not been marked within the last two hours. Every change is still passed on after any tag
 * changes. The time of the last mark is kept in memory per container name, for the life of this
 * handler instance.
 */
using System;
using System.Collections.Generic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.AI
{
    internal class ContainerTagHandler : IPipelineElement
    {
        private readonly Dictionary<string, DateTime> _lastMarks = new Dictionary<string, DateTime>();

        /// <summary>
        /// Returns true, and records the current time, when the container has never been marked or
        /// its last mark is older than MARK_INTERVAL. A null file, such as a change without a
        /// destination, never produces a mark. Example: a mark made at 10:00 blocks changes until
        /// 12:00, and a change at 12:01 marks again.
        /// </summary>
        private bool ApplyMark(FrozenFile f)
        {
            if (f == null) return false;

            DateTime lastMarked;
            if (!_lastMarks.TryGetValue(f.IContainer.Name, out lastMarked) || DateTime.Now - lastMarked > MARK_INTERVAL)
            {
                _lastMarks[f.IContainer.Name] = DateTime.Now;
                return true;
            }

            return false;
        }

        public IEnumerable<Change> ProcessChange(Change ch)
        {
            if (ApplyMark(ch.Source))
            {
                yield return new Change(Change.ActionType.SetSyncTag, ch.Source, null, true, 0, true);
            }

            if (ApplyMark(ch.Destination))
            {
                yield return new Change(Change.ActionType.SetSyncTag, ch.Destination, null, true, 0, true);
            }

            yield return ch;
        }

        private static readonly TimeSpan MARK_INTERVAL = TimeSpan.FromHours(2);
    }
}

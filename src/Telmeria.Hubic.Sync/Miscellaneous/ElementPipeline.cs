/*
 * Runs a batch of changes through the added elements in insertion order, each element expanding
 * one change into zero or more for the next.
 */
using System.Collections.Generic;
using System.Linq;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    internal class ElementPipeline
    {
        private List<IPipelineElement> _elements;
        public ElementPipeline()
        {
            _elements = new List<IPipelineElement>();
        }

        public void AddElement(IPipelineElement element)
        {
            _elements.Add(element);
        }

        public bool PushChanges(params Change[] changes)
        {
            // The cast selects the IEnumerable overload rather than recursing.
            return PushChanges((IEnumerable<Change>)changes);
        }

        public bool PushChanges(IEnumerable<Change> changes)
        {
            var changesToProcess = changes.ToList();
            foreach (var element in _elements)
            {
                // Returns false only when changes run out before a later element; if the last
                // element empties them, the method still returns true.
                if (changesToProcess.Count == 0)
                    return false;

                changesToProcess = changesToProcess
                    .SelectMany(ch => element.ProcessChange(ch))
                    .ToList();
            }
            return true;
        }
    }
}

/*
 * A pipeline element that drops each change its filter matches and passes every other change
 * through unchanged.
 */
using System.Collections.Generic;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.AI
{
    sealed class FilterHandler : IPipelineElement
    {
        private readonly IChangeFilter _filter;

        public FilterHandler(IChangeFilter filter)
        {
            _filter = filter;
        }

        public IEnumerable<Change> ProcessChange(Change ch)
        {
            if (!_filter.IsMatch(ch)) yield return ch;
        }
    }
}

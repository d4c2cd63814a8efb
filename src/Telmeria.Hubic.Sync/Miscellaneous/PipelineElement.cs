/*
 * Contracts for steps that turn one Change into zero or more Changes, and for filters matching
 * changes or paths.
 */
using System.Collections.Generic;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public interface IPipelineElement
    {
        IEnumerable<Change> ProcessChange(Change ch);
    }

    public interface IChangeFilter
    {
        bool IsMatch(Change c);
        bool IsMatch(string path);
    }
}

/*
 * Persisted updater state: ignore ceiling, last announced version, leftover download path, and
 * saving.
 */
using System;

namespace Telmeria.AppcastUpdater
{
    public interface IUpdaterSettings
    {
        Version IgnoreUpdatesUpTo { get; set; }

        Version LastNotifiedUpdate { get; set; }

        string UpdateToClear { get; set; }

        void Save();
    }
}

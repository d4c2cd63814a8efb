using System;
using System.Collections.Generic;
using System.Linq;

namespace Telmeria.AppcastUpdater
{
    /// <summary>
    /// Handed to NewVersions subscribers. The list holds releases newer than the running version,
    /// and its first entry is the one offered.
    /// </summary>
    public sealed class NewVersionDescriptor
    {
        /// <summary>
        /// Reference to updater that created the descriptor to fetch needed informations.
        /// </summary>
        private readonly Updater _updater;

        public readonly IEnumerable<ReleaseDescriptor> ReleaseNotes;

        public readonly bool HasBeenNotifiedBefore;

        public Version CurrentVersion { get { return _updater._currentVersion; } }

        /// <summary>
        /// This throws on an empty list. Updater only builds descriptors from a non-empty list.
        /// </summary>
        public Version NewVersion { get { return ReleaseNotes.First().Version; } }

        public NewVersionDescriptor(Updater updater, bool alreadyNotified, IEnumerable<ReleaseDescriptor> releaseNotes)
        {
            _updater = updater;
            // Copied once so repeated reads do not re-run a caller's query.
            ReleaseNotes = releaseNotes.ToList();
            HasBeenNotifiedBefore = alreadyNotified;
        }

        /// <summary>
        /// Sets a new minimum update version.
        /// It will only take effect for further updates: it won't remove this version if it's applied already.
        /// </summary>
        /// <param name="forever">Should the new minimum version be ignored on further updates, or only for this session?</param>
        public void Ignore(bool forever) { _updater.IgnoreUpdatesUpTo(NewVersion, forever); }

        /// <summary>
        /// Applies this version update.
        /// </summary>
        public Tuple<IObservable<Progress>, string> Apply() { return _updater.Update(ReleaseNotes.First()); }
    }
}

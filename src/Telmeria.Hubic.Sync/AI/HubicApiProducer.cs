/*
 * Assembles the change pipeline in this order: normalization, system filters, temporary filters,
 * one filter per synchronized directory, a filter for recent server writes, conflict resolution,
 * remote-copy detection, container tagging, and finally the ChangeBuffer. Because the buffer is
 * the last element, only changes that survive all earlier elements are queued. Filtering before
 * the ConflictHandler means filtered paths never cause local renames. The static SystemFilters
 * combine fixed patterns, platform patterns and, when enabled, the application data folders.
 * OnIndexFinish clears the temporary filters and flushes the recent-writes blacklist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.AI
{
    class HubicApiProducer
    {
        internal static readonly IChangeFilter SystemFilters;

        static HubicApiProducer()
        {
            List<IChangeFilter> sysFilters = new List<IChangeFilter>() { new RelativePathFilter("*/.thumbnails.hubic/*"), new RelativePathFilter("*/.telmeria*") };
            sysFilters.AddRange(PlatformManager.Instance.SystemFilters.Select(patt => new RelativePathFilter(patt)));

            // A platform without an application data folder raises PlatformNotSupportedException,
            // which is swallowed, so the system filters are then built without these two entries.
            if (GlobalOptions.Instance.FilterApplicationData)
            {
                try
                {
                    sysFilters.Add(new AbsolutePathFilter(PathUtils.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "*")));
                    sysFilters.Add(new AbsolutePathFilter(PathUtils.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "*")));
                }
                catch (PlatformNotSupportedException) { /* Some platforms do not know about application data directory */ }
            }
            

            SystemFilters = new CompositeFilter(sysFilters.ToArray());
            
        }

        public ElementPipeline _pipeline;
        public readonly NormalizationHandler NormalizationHandler;
        public readonly IList<IChangeFilter> TempFilter;
        public readonly RecentServerWritesFilter RecentFilter;

        public HubicApiProducer(ChangeBuffer buffer, IObserver<CoreMessage> messageDispatcher)
        {
            TempFilter = new List<IChangeFilter>();
            RecentFilter = new RecentServerWritesFilter();
            NormalizationHandler = new NormalizationHandler(messageDispatcher);
            _pipeline = new ElementPipeline();
            _pipeline.AddElement(NormalizationHandler);
            _pipeline.AddElement(new FilterHandler(SystemFilters));
            _pipeline.AddElement(new FilterHandler(new CompositeFilter(TempFilter)));

            // Directory filters are created once, from the synchronized directories present when
            // this constructor runs.
            foreach (var sd in Model.Instance.PathController.SynchronizedDirs)
            {
                _pipeline.AddElement(new FilterHandler(new SynchronizedDirFilter(sd.Name, sd.UserFilters)));
            }
            
            _pipeline.AddElement(new FilterHandler(RecentFilter));
            _pipeline.AddElement(new ConflictHandler(messageDispatcher));
            
            _pipeline.AddElement(new CopyHandler());
            _pipeline.AddElement(new ContainerTagHandler());

            _pipeline.AddElement(buffer);
        }

        public void OnIndexFinish()
        {
            // Filters in TempFilter apply until the end of an index pass.
            TempFilter.Clear();
            RecentFilter.FlushBlackList();
        }
    }
}

/*
 * Checks path filtering. One test covers a synchronized folder's selective-sync exclusions
 * combined with the system filters. The other covers glob patterns whose case sensitivity follows
 * the platform's PathComparer. The platform instance is shared, so the comparer is restored in a
 * finally block.
 */
using System;
using System.IO;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.AI;
using Telmeria.Hubic.Sync.Miscellaneous;
using Xunit;

namespace Core.Tests
{
    public class FilterTests
    {
        public FilterTests()
        {
            TestPlatform.Install();
        }

        [Fact]
        public void SyncFolderFiltersSystemFilesAndExcludedFolders()
        {
            string folder = Path.Combine(TestPlatform.Scratch, "Sync");
            // The trailing "//" collapses to a single "/" in LocalPath.
            var dir = new SynchronizedDir("default", folder + "//", true);
            Assert.Equal(folder + "/", dir.LocalPath);

            // Selective sync: "Photos/2019" excludes that folder and everything below it.
            dir.ChangeFilters(new[] { "Photos/2019" });
            // An excluded folder matches itself and everything below it, without regard to case
            // under the default OrdinalIgnoreCase comparer. The "2019b" case shows that matching
            // stops at a path-segment boundary rather than at a plain string prefix.
            Assert.True(dir.Filter.IsMatch("Photos/2019"));
            Assert.True(dir.Filter.IsMatch("Photos/2019/a.jpg"));
            Assert.True(dir.Filter.IsMatch("photos/2019/B/c.jpg"));
            Assert.False(dir.Filter.IsMatch("Photos/2019b/a.jpg"));
            Assert.False(dir.Filter.IsMatch("Photos/a.jpg"));

            // System filters, at any depth.
            Assert.True(dir.Filter.IsMatch("Thumbs.db"));
            // System filters match at any depth and without regard to case.
            Assert.True(dir.Filter.IsMatch("a/b/THUMBS.DB"));
            Assert.True(dir.Filter.IsMatch("x/$Recycle.Bin/y"));
            // This path matches even though it is not among the platform's two patterns, so Filter
            // draws on more patterns than the platform list.
            Assert.True(dir.Filter.IsMatch("a/.thumbnails.hubic/1.png"));
            // A longer name with the same prefix does not match, so a pattern must cover the whole
            // segment.
            Assert.False(dir.Filter.IsMatch("a/Thumbs.db.txt"));

            // An empty list clears the user filters, while HubicApiProducer.SystemFilters still
            // matches on its own.
            dir.ChangeFilters(new string[0]);
            Assert.False(dir.UserFilters.IsMatch("Photos/2019/a.jpg"));
            Assert.True(HubicApiProducer.SystemFilters.IsMatch("Photos/Thumbs.db"));
        }

        [Fact]
        public void GlobsFollowThePlatformCase()
        {
            try
            {
                // With Ordinal, globs become case-sensitive, so "docs" fails where "Docs" matches.
                TestPlatform.Current.PathComparer = StringComparer.Ordinal;
                var filter = new RelativePathFilter("*/Docs/*.tmp");
                Assert.True(filter.IsMatch("a/Docs/x.tmp"));
                Assert.False(filter.IsMatch("a/docs/x.tmp"));
                Assert.False(filter.IsMatch("a/Docs/x.tmpl"));
            }
            finally
            {
                // Restores the default, because Current is shared with every other test in the
                // process.
                TestPlatform.Current.PathComparer = StringComparer.OrdinalIgnoreCase;
            }
            Assert.True(new RelativePathFilter("*/Docs/*.tmp").IsMatch("a/docs/X.TMP"));
            // "?" stands for exactly one character, so "ab.log" does not match.
            Assert.True(new RelativePathFilter("*/?.log").IsMatch("x/a.log"));
            Assert.False(new RelativePathFilter("*/?.log").IsMatch("x/ab.log"));
        }
    }
}

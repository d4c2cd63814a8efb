/*
 * Checks that PathUtils.FindConflictingName keeps proposing new names to a predicate until it
 * accepts one, and then returns the accepted name.
 */
using System.Collections.Generic;
using Telmeria.Hubic.Sync.Miscellaneous;
using Xunit;

namespace Core.Tests
{
    public class ConflictNameTests
    {
        [Fact]
        public void ConflictNamesKeepTheExtensionAndCountUntilFree()
        {
            var tried = new List<string>();
            // The predicate accepts only the third candidate. The search must therefore try three
            // distinct names, return the last, and keep "report.final" as the stem and ".txt" as
            // the extension, so the split happens at the last dot.
            string name = PathUtils.FindConflictingName("conflict", "report.final.txt", false, n => { tried.Add(n); return tried.Count == 3; });

            Assert.Equal(3, tried.Count);
            Assert.Equal(name, tried[2]);
            Assert.Equal(3, new HashSet<string>(tried).Count);
            foreach (string n in tried)
            {
                Assert.StartsWith("report.final", n);
                Assert.EndsWith(".txt", n);
                Assert.Contains("conflict", n);
                Assert.NotEqual("report.final.txt", n);
            }

            // For a folder (true), the name is kept as a prefix with its dot, so "my.folder" is
            // not split into a stem and an extension.
            string folder = PathUtils.FindConflictingName("conflict", "my.folder", true, n => true);
            Assert.StartsWith("my.folder", folder);
            Assert.NotEqual("my.folder", folder);
        }
    }
}

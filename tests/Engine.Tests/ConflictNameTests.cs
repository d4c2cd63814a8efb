using System.Collections.Generic;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Miscellaneous;
using Xunit;

namespace Engine.Tests
{
    public class ConflictNameTests
    {
        // ConflictHandler renames the local copy with FindConflictingName(CONFLICT_KIND_CHANGE, ...),
        // accepting the first name free in the folder.
        [Fact]
        public void FileKeepsItsExtensionAndTakenNamesAreSkipped()
        {
            var tried = new List<string>();
            var name = PathUtils.FindConflictingName(Translations.CONFLICT_KIND_CHANGE, "report.txt", false, n => { tried.Add(n); return tried.Count == 3; });

            Assert.Equal(3, tried.Count);
            Assert.Equal(3, new HashSet<string>(tried).Count);
            Assert.Equal(tried[2], name);
            Assert.All(tried, n => { Assert.StartsWith("report", n); Assert.EndsWith(".txt", n); Assert.NotEqual("report.txt", n); });
            Assert.Contains(Translations.CONFLICT_KIND_CHANGE, name);
        }

        [Fact]
        public void FolderNameIsNotSplitAtADot()
        {
            var name = PathUtils.FindConflictingName(Translations.CONFLICT_KIND_CHANGE, "my.photos", true, n => true);
            Assert.StartsWith("my.photos", name);
            Assert.NotEqual("my.photos", name);
        }
    }
}

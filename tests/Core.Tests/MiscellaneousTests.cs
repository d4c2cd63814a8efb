/*
 * Checks three small behaviours: bug reports escape logged text as HTML, CoreMessage cleans up its
 * text, and a merged observable completes every subscriber.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using Xunit;

namespace Core.Tests
{
    public class MiscellaneousTests
    {
        public MiscellaneousTests()
        {
            TestPlatform.Install();
        }

        [Fact]
        public void BugReportShowsLoggedTextAsText()
        {
            using (var log = new Log())
            {
                // The error reaches the backend through NoBackend.ReportBug, which stores the
                // report in LastBugReport. That field is read only after the using block has
                // disposed the log.
                log.AddLogger(LogLevel.INFO, new BugReportLogger(GlobalOptions.Instance.OrganizationUuid, LogLevel.ERROR, 15));
                log.Error("Cannot upload {0}", "<b>a&b</b>.txt");
            }
            // Angle brackets and the ampersand are escaped, and the text sits just before a
            // closing pre tag.
            Assert.Contains("Cannot upload &lt;b&gt;a&amp;b&lt;/b&gt;.txt</pre>", TestPlatform.LastBugReport);
        }

        [Fact]
        public void BlankMessageStaysBlank()
        {
            // A message is trimmed, capitalised and given a final period: "  disk full " becomes
            // "Disk full.".
            Assert.Equal("Disk full.", CoreMessage.Info("  disk full ").Message);
            // Text that is only whitespace is returned unchanged.
            Assert.Equal("  ", CoreMessage.Info("  ").Message);
        }

        [Fact]
        public void EveryObserverCompletesWhenTheLastSourceEnds()
        {
            var merged = new MergedObservable<int>(true);
            var source = new Subject<int>();
            merged.AddObservable(source);
            int completed = 0;
            // Rx operators drop their upstream subscription from inside OnCompleted.
            merged.Where(i => true).Subscribe(i => { }, () => completed++);
            merged.Where(i => true).Subscribe(i => { }, () => completed++);

            // Completing the only source must reach both subscribers, even though each Where
            // operator unsubscribes during OnCompleted.
            source.OnCompleted();
            Assert.Equal(2, completed);
        }
    }
}

using System;
using Telmeria.Hubic.Sync;
using Xunit;

namespace Core.Tests
{
    public class ModelTests
    {
        public ModelTests()
        {
            TestPlatform.Install();
        }

        [Fact]
        public void ModelStartsDisconnectedWithoutUpdateChannel()
        {
            Model model = Model.Instance;
            Assert.Equal(StateManager.State.NotConnected, model.StateManager.CurrentState);
            Assert.False(model.HasValidAccount);
            // No update channel on this platform: the stream exists but never fires.
            using (model.UpdateNotifications.Subscribe(v => Assert.True(false)))
            {
            }
            Assert.True(model.SystemFilters.IsMatch("a/Thumbs.db"));
            model.SynchronizeNow();
            model.QueueEverything();
        }
    }
}

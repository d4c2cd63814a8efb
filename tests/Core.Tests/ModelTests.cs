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

        [Fact]
        public void LoginGoesOnWhenTheConnectivityTestThrows()
        {
            // The connectivity test throws, so the login assumes a connection and stops only at
            // the greeting, which this backend cannot give either.
            var messages = new System.Collections.Generic.List<CoreMessage>();
            using (Model.Instance.Messages.Subscribe(messages.Add))
                Assert.False(Model.Instance.Login().Result);
            Assert.Equal(new NotSupportedException().Message, messages[messages.Count - 1].Message);
        }
    }
}

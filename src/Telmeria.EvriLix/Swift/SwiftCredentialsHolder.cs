/*
 * Holds the Swift endpoint and token that clients read, and replaces both through a callback
 * whenever a refresh is asked for. The constructor refreshes once, so Endpoint and Token are set
 * before any client built by CreateClient uses them.
 */
using System;
using System.Threading;
using Telmeria.API.Hubic;
using Telmeria.Utility;

namespace Telmeria.EvriLix.Swift
{
    class SwiftCredentialsHolder
    {
        public readonly HubicSwiftAccount Account;
        private readonly object _gate;
        private readonly Func<Credentials> _refreshCredentials;

        public Uri Endpoint { get; private set; }
        public String Token { get; private set; }
        public DateTime Expiration { get; private set; }

        public bool IsAlive => false;

        public SwiftCredentialsHolder(HubicSwiftAccount account, Func<Credentials> refreshCallback)
        {
            _gate = new object();
            _refreshCredentials = refreshCallback;
            Account = account;
            RefreshCredentials();
        }

        public void RefreshCredentials()
        {
            // The lock keeps concurrent refreshes from interleaving, so Endpoint and Token are
            // replaced together from one callback result.
            lock (_gate)
            {
                Log.Main.Info("Renew Swift token...");
                var cred = _refreshCredentials();
                Endpoint = new Uri(cred.Endpoint);
                Token = cred.Token;
                HttpFactory.ConfigureServicePoint(Endpoint);
            }
        }

        public SwiftClient CreateClient(CancellationToken token)
        {
            return new SwiftClient(this, token);
        }
    }
}

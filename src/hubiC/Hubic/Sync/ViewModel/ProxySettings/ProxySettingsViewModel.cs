using Telmeria.Hubic.Sync.WPF.Validator;
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.ViewModel.ProxySettings
{
    /// <summary>
    /// Edits proxy settings between the global options and the settings window, with validation
    /// that applies only while the proxy is enabled.
    /// </summary>
    public class ProxySettingsViewModel : AViewModelErrorInfo
    {
        private bool _enabled;
        private string _host;
        private string _port;
        private bool _needAuth;
        private string _username;
        private bool _useAuth;
        private bool _hasStoredPassword;

        public ProxySettingsViewModel()
            : base()
        {
            // Port and host are checked only when the proxy is turned on, so invalid leftovers do
            // not block saving a disabled proxy.
            Func<bool> needValidationValidator = () => Enabled;

            this.AddValidator("Port", new ConditionalValidator(needValidationValidator, new IntegerValidator
            {
                MinValue = 1,
                MaxValue = System.Net.IPEndPoint.MaxPort,
                ErrorMessage = Translations.NETWORK_PORT_INVALID
            }));

            this.AddValidator("Host", new ConditionalValidator(needValidationValidator, new CallbackValidator(obj =>
            {
                var host = (string)obj;

                // Enabled is tested again here as well as by the conditional wrapper.
                if(Enabled && Uri.CheckHostName(host) == UriHostNameType.Unknown)
                    return Translations.NETWORK_HOSTNAME_INVALID;

                return null;
            })));
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use the proxy.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // Turning the proxy on or off changes whether Host and Port are valid, so their
                // validation is raised again.
                if(ChangeProperty("Enabled", ref _enabled, value))
                {
                    NotifyPropertyChanged("Host");
                    NotifyPropertyChanged("Port");
                }
            }
        }

        /// <summary>
        /// Gets or sets the host of the proxy.
        /// </summary>
        public string Host
        {
            get { return _host; }
            set { ChangeProperty("Host", ref _host, value); }
        }

        /// <summary>
        /// Gets or sets the port of the proxy.
        /// </summary>
        public string Port
        {
            get { return _port; }
            set { ChangeProperty("Port", ref _port, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the proxy needs authentication.
        /// </summary>
        public bool NeedAuth
        {
            get { return _needAuth; }
            set { ChangeProperty("NeedAuth", ref _needAuth, value); }
        }

        /// <summary>
        /// The username to use with the proxy.
        /// </summary>
        public string Username
        {
            // While authentication is off the username reads as null, even though the stored value
            // is kept.
            get { return NeedAuth ? _username : null; }
            set
            {
                if(ChangeProperty("Username", ref _username, value))
                {
                    NotifyPropertyChanged("Password");
                    NotifyPropertyChanged("UseAuth");
                }
            }
        }

        /// <summary>
        /// A value indicating whether new authentication credentials should be sent.
        /// </summary>
        public bool UseAuth
        {
            get { return _useAuth; }
            set { ChangeProperty("UseAuth", ref _useAuth, value); }
        }

        /// <summary>
        /// A value indicating whether a password has already been set.
        /// </summary>
        public bool HasStoredPassword
        {
            get { return _hasStoredPassword; }
            private set { ChangeProperty("HasStoredPassword", ref _hasStoredPassword, value); }
        }

        /// <summary>
        /// Updates the values in the viewmodel.
        /// </summary>
        public void SetValuesFromModel()
        {
            Enabled = GlobalOptions.Instance.ProxyEnabled;
            Host = GlobalOptions.Instance.ProxyHost;
            Port = GlobalOptions.Instance.ProxyPort.ToString();
            // NeedAuth is set before Username because the Username getter depends on it.
            NeedAuth = !string.IsNullOrEmpty(GlobalOptions.Instance.ProxyUsername);
            Username = GlobalOptions.Instance.ProxyUsername;
            // The stored password is only checked for presence and then disposed; it is never
            // placed in the view model.
            using(var password = GlobalOptions.Instance.ProxyPassword)
                HasStoredPassword = password != null && password.Length > 0;
        }

        /// <summary>
        /// Stores the values from the viewmodel.
        /// </summary>
        /// <param name="passwordBox">The <see cref="PasswordBox"/> from where get the password</param>
        public void Validate(PasswordBox passwordBox)
        {
            int port = 0;
            if(!int.TryParse(Port, out port))
            {
                // An unparsable port turns the proxy off instead of refusing to save; port is then
                // stored as 0.
                Enabled = false;
                Utility.Log.Main.Warn("Failed to parse {0} as a port number. Disable proxy.", Port);
            }

            GlobalOptions.Instance.ProxyHost = Host;
            GlobalOptions.Instance.ProxyPort = port;
            GlobalOptions.Instance.ProxyEnabled = Enabled;
            if(NeedAuth)
            {
                GlobalOptions.Instance.ProxyUsername = Username;
                using(var password = passwordBox.SecurePassword)
                    if(password.Length > 0) GlobalOptions.Instance.ProxyPassword = password;
            }
            else
            {
                // Turning authentication off clears both stored username and password.
                GlobalOptions.Instance.ProxyUsername = null;
                GlobalOptions.Instance.ProxyPassword = null;
            }

            GlobalOptions.Instance.Save();

            Model.Instance.InstallProxy();
        }
    }
}

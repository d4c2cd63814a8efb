namespace Telmeria.Hubic.Sync.WPF.ViewModel.HowTo
{
    /// <summary>What the first wizard page leads to.</summary>
    public enum ConnectChoice
    {
        NewAccount,
        ExistingAccount,
        /// <summary>Signs in again with the stored session; offered only with ExistingConfig.</summary>
        Reconnect
    }

    /// <summary>NewConfig for a first start, ExistingConfig when a session is stored.</summary>
    public enum ConnectPageLayout
    {
        NewConfig,
        ExistingConfig
    }

    /// <summary>How the synchronized folder is set up at the end of the wizard.</summary>
    public enum ConfigurationType
    {
        /// <summary>The default folder, everything synchronized.</summary>
        Classic,
        /// <summary>A chosen folder and a chosen set of sub-folders.</summary>
        Advanced,
        /// <summary>No synchronized folder.</summary>
        NoSync
    }
}

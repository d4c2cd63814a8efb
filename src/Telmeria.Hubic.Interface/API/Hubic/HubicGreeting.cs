/*
 * Greeting and upgrade flags that the service sends to the client.
 */
using System.Runtime.Serialization;

namespace Telmeria.API.Hubic
{
    /// <summary>
    /// Has the same six members as IGreeting in Telmeria.WS.ApplicationsType, but does not
    /// implement that interface, so it cannot be passed where an IGreeting is expected.
    /// </summary>
    public class HubicGreeting
    {
        [DataMemberAttribute(Name = "flashMessage")]
        public readonly string FlashMessage;

        [DataMemberAttribute(Name = "upgradeNeeded")]
        public readonly bool UpgradeNeeded;

        [DataMemberAttribute(Name = "upgradeLink")]
        public readonly string UpgradeLink;

        [DataMemberAttribute(Name = "canContinue")]
        public readonly bool CanContinue;

        [DataMemberAttribute(Name = "ratingEnable")]
        public readonly bool RatingEnable;

        [DataMemberAttribute(Name = "trackingEnable")]
        public readonly bool TrackingEnable;

        /// <summary>
        /// Stores each argument unchanged. UpgradeLink may be null even when UpgradeNeeded is true,
        /// because nothing here checks the two together.
        /// </summary>
        public HubicGreeting(string flashMessage, bool upgradeNeeded, string upgradeLink, bool canContinue, bool ratingEnable, bool trackingEnable)
        {
            FlashMessage = flashMessage;
            UpgradeNeeded = upgradeNeeded;
            UpgradeLink = upgradeLink;
            CanContinue = canContinue;
            RatingEnable = ratingEnable;
            TrackingEnable = trackingEnable;
        }
    }
}

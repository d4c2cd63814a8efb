/*
 * Read-only greeting flags, with the same members as HubicGreeting.
 */
namespace Telmeria.WS.ApplicationsType {

public interface IGreeting  {
	bool UpgradeNeeded { get;}
	bool TrackingEnable { get;}
	bool CanContinue { get;}
	bool RatingEnable { get;}
	string FlashMessage { get;}
	string UpgradeLink { get;}
}
}

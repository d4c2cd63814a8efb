/*
 * Serves account-level calls made before or while obtaining a session. Login and token renewal
 * each build their own OAuth client and wrap it in an account. Account creation, password
 * recovery, agreements and greetings go through one shared unauthenticated client. The slideshow
 * manifest is fetched over plain HTTP, walking up the culture chain. Bug reports and event pings
 * pass through a single switch. They carry the last logged-in email, which is held in static
 * fields shared by every handler instance.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using EvriLix.API;
using Telmeria.EvriLix.Swift;
using Telmeria.Hubic.Interface;
using Telmeria.Utility;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.API.OAuth;
using Telmeria.API.Hubic;
using System.Globalization;
using System.Threading;
using Telmeria.API.Account;
using Telmeria.Hubic.Sync;

namespace Telmeria.EvriLix
{
	public class HubicAccountHandler : IAccountHandler
	{
		private readonly OAuth UnconnectedApi;
		private readonly string ApplicationKey;
		private readonly BugKiller Reporter;
		private readonly string ApiBaseAddress;

		/// <summary>
		/// The address of the account service the program uses unless told otherwise.
		/// </summary>
		public const string DEFAULT_API_BASE_ADDRESS = "https://api.storage.example";

		/// <summary>
		/// Enables anonymous reports by default and prepares HTTP service points for both the API
		/// host and the report host before any request is made.
		/// </summary>
		public HubicAccountHandler(string applicationKey, string apiBaseAddress = DEFAULT_API_BASE_ADDRESS) {
			Log.Main.Info("Initialize backend: Application={0}, Version={1}, OS={2} {3}", PlatformUtils.ApplicationName, PlatformUtils.ApplicationVersionString, PlatformUtils.OSName, PlatformUtils.OSVersion);

			ApplicationKey = applicationKey;
			ApiBaseAddress = apiBaseAddress;
			UnconnectedApi = new OAuth(ApplicationKey, ApiBaseAddress);
			Reporter = new BugKiller();
			EnableAnonymousReports = true;

			HttpFactory.ConfigureServicePoint(new Uri(ApiBaseAddress));
			HttpFactory.ConfigureServicePoint(new Uri("https://reports.example:9000/"));
		}

		public IAccount Connect(string login, string password) {
			OAuth api = new OAuth(ApplicationKey, ApiBaseAddress);
			// Each login gets a fresh OAuth client, separate from UnconnectedApi, and the
			// account's cache is cleared right after; Reconnect does not clear it.
			var account = new HubicSwiftAccount(api, api.Login(login, password), this);
			account.ClearCache();

			// Report a login event with that account remote id
			LastUsedNic = account._account.Email;
			LastUsedAccount = account._account.Email;
			ReportEvent("login");

			return account;
		}

		public IAccount Reconnect(string login, string refreshToken) {
			OAuth api = new OAuth(ApplicationKey, ApiBaseAddress);
			var account = new HubicSwiftAccount(api, api.RenewToken(login, refreshToken), this);

			// Report a login event with that account remote id
			LastUsedNic = account._account.Email;
			LastUsedAccount = account._account.Email;
			ReportEvent("login");

			return account;
		}

		public void CreateAccount(string email, string name, string surname, string password, RegionInfo country, CultureInfo language) {
			try
			{
				// Only the two-letter language code is sent, so fr-FR becomes "fr".
				UnconnectedApi.CallAnonymousApi<Account>("POST", "apps/create", new { login = email, firstName = name, lastName = surname, lang = language.TwoLetterISOLanguageName, password = password }, true);
				ReportEvent("account_creation");
			}
			catch (APIException e) {
				// API error codes become ServiceError kinds: ALREADY_EXISTS maps to AlreadyExists,
				// INVALID_PARAMETERS to InvalidArgument with the invalid-email message, and
				// anything else is logged and reported as Unknown. Exceptions other than
				// APIException pass through unchanged.
				switch (e.ErrorCode) {
					case ErrorCode.ALREADY_EXISTS:
						throw new ServiceError(ServiceError.ErrorKind.AlreadyExists, e.Message, Translations.ACCOUNT_ALREADY_EXISTS, e);
					case ErrorCode.INVALID_PARAMETERS:
						throw new ServiceError(ServiceError.ErrorKind.InvalidArgument, e.Message, Translations.INVALID_EMAIL, e);
					default:
						Log.Main.Error("Unexpected API response code: {0}", e);
						throw new ServiceError(ServiceError.ErrorKind.Unknown, e.Message, null, e);
				}
			}
		}

		public void RecoverPasswordFromEmail(string email) {
			try {
				UnconnectedApi.CallAnonymousApi<object>("POST", "apps/lostPassword", new { login = email }, true);
			}
			catch (APIException e) {
				switch (e.ErrorCode) {
					case ErrorCode.NOT_FOUND:
						throw new ServiceError(ServiceError.ErrorKind.NotFound, e.Message, Translations.PASSWORD_SEND_FAILURE, null);
					default:
						Log.Main.Error("Got unexpected error code {0}: {1}", e.ResponseCode, e.Message);
						// A bare rethrow keeps the original APIException and its stack trace for
						// codes other than NOT_FOUND.
						throw;
				}
			}
		}

		public HubicAgreements GetHubicAgreements(RegionInfo country) {
			return UnconnectedApi.CallAnonymousApi<HubicAgreements>("GET", "agreement", false);
		}
		
		public HubicGreeting GetGreetings(CultureInfo culture) {
			try {
				var payload = new { appname = PlatformUtils.ApplicationName, platform = PlatformUtils.OSName, appversion = PlatformUtils.ApplicationVersion.ToString() };
				var greeting = UnconnectedApi.CallAnonymousApi<HubicGreeting>("GET", "apps/greeting", payload, true);

				// Safe-check upgrade link before going further
				if (!String.IsNullOrEmpty (greeting.UpgradeLink)) {
					// A link that is not a well-formed absolute URI is dropped by rebuilding the
					// greeting with a null link and all other fields kept.
					if (Uri.IsWellFormedUriString(greeting.UpgradeLink, UriKind.Absolute) == false) {
						greeting = new HubicGreeting(greeting.FlashMessage, greeting.UpgradeNeeded, null, greeting.CanContinue, greeting.RatingEnable, greeting.TrackingEnable);
					}
				}

				return greeting;
			} catch (NetworkError e) {
				Log.Main.Warn("Got a network error while getting greetings: {0}", e);
			} catch (Exception e) {
				Log.Main.Error("Got error while getting greetings: {0}", e);
			}

			// Reached after any failure, so callers must handle a null greeting.
			return null;
		}

		public Stream GetSlideshowManifest(CultureInfo culture) {
			var headers = Enumerable.Empty<KeyValuePair<string, string>>();

			// Try to fetch a localized version by finding a culture that has a non-empty manifest
			for (; culture != CultureInfo.InvariantCulture; culture = culture.Parent) {
				var url = new Uri(String.Format("https://www.storage.example/appStuff/slideshow/{0}/{1}.v2.xml", culture.Name.ToLower(), PlatformUtils.OSName));

				// No attempt to retry here because if this request fails it'll fail for next call as well
				using (var response = HttpFactory.RequestResponse ("GET", url, headers, CancellationToken.None, false, -1)) {
					switch (response.StatusCode) {
						case (int)HttpStatusCode.OK:
							return response.AsMemoryStream();

						default:
							throw new NetworkError(NetworkError.ErrorKind.Unknown, String.Format("Unknown response code {0} for {1}", response.StatusCode, url), null, null);
						case (int)HttpStatusCode.NotFound:
							continue;
					}
				}
			}

			// Fallback to english by default
			{
				// Reached when every culture in the chain returned 404; "en" is requested even if
				// it was already tried in the chain.
				var url = new Uri(String.Format("https://www.storage.example/appStuff/slideshow/{0}/{1}.v2.xml", "en", PlatformUtils.OSName));

				using (var response = HttpFactory.RequestResponse("GET", url, headers, CancellationToken.None, false, -1)) {
					if (response.StatusCode == (int)HttpStatusCode.OK) {
						return response.AsMemoryStream();
					}
					throw new NetworkError(NetworkError.ErrorKind.Unknown, String.Format("Unknown response code {0} for {1}", response.StatusCode, url), null, null);
				}
			}

		}

		// n.b. this name really is LastUsedNic for LEGACY reasons.It corresponds to Account.Email
		private static string LastUsedNic = "<unknown>";
		/// <summary>
		/// Stays "&lt;unknown&gt;" until the first Connect or Reconnect on any instance, and is
		/// sent with every bug report.
		/// </summary>
		private static string LastUsedAccount = "<unknown>";

		/// <summary>
		/// When false, ReportBug and ReportEvent do nothing.
		/// </summary>
		public Boolean EnableAnonymousReports
		{
			get;
			set;
		}

		public void ReportBug(string customerUuid, string session, string reference, string reportType, string report, string customerComment) {
			if (EnableAnonymousReports) {
				this.Reporter.Report (PlatformUtils.FormatPlatformInfos (), customerUuid, LastUsedNic, LastUsedAccount, PlatformUtils.ApplicationName, PlatformUtils.ApplicationVersionString, session, reference, reportType, report, customerComment);
			}
		}

		public void ReportEvent(string eventName) {
			if (EnableAnonymousReports) {
				this.Reporter.Ping(PlatformUtils.ApplicationName, PlatformUtils.ApplicationVersionString, eventName, PlatformUtils.OSName, PlatformUtils.OSVersion, CultureInfo.CurrentUICulture.ToString());
			}
		}

		/// <summary>
		/// Tests the internet connection by requesting the service API endpoint.
		/// </summary>
		/// <returns><c>true</c>, if the connection seems up, <c>false</c> otherwise.</returns>
		/// <param name="timeoutSecs">Timeout in seconds.</param>
		public Boolean TestInternetConnection(int timeoutSecs, CancellationToken token) {
			try {
				// Any response, whatever its status code, counts as a working connection.
				using (var response = HttpFactory.RequestResponse ("GET", new Uri(ApiBaseAddress), Enumerable.Empty<KeyValuePair<string, string>>(), token, false, timeoutSecs)) {
					return true;
				}
			} catch (NetworkError e) {
				// ProxyError and Unknown network errors both count as up; other NetworkError kinds
				// fall through to false without being logged.
				if (e.Kind == NetworkError.ErrorKind.ProxyError) {
					// Proxy error assume connection is up
					Log.Main.Info("Got a proxy error. Assume connection is up.");
					return true;
				} else if (e.Kind == NetworkError.ErrorKind.Unknown) {
					// Remote connection is alive, no proxy there.
					Log.Main.Info("Got an unexpected connection error. Assume connection is up.");
					return true;
				}
			} catch (Exception e) {
				Log.Main.Info("Cannot reach the Internet: {0}.", e);
			}

			return false;
		}
	}
}

/*
 * Talks to Apple's developer services over HTTPS using plist bodies. A login step posts the Apple
 * ID and password to get a myacinfo cookie, and every later portal call is a plist POST that
 * carries that cookie. Each public Async method chains continuations onto LoginAsync. Most then
 * run GetRequestedInfo, which refreshes the developer, the team list and, for each team, the kinds
 * of records the action flags select; some finish by adding or updating one record. The Sync steps
 * append server records to collections on the shared context and delete local DeveloperPortal
 * records whose primary keys the server did not return. All request helpers retry on code 8500
 * after 500 ms and turn any other unhandled result code into an AppleDeveloperServicesException.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Xamarin.MacDev;

namespace Xamarin.MacDev {
	/// <summary>
	/// Holds no mutable state of its own: everything that changes during a run (cookies,
	/// cancellation, the request in flight, synced collections and results) lives on the
	/// AppleDeveloperServicesContext passed to each method.
	/// </summary>
	public static class AppleDeveloperServices {
		/// <summary>
		/// Form body for the login POST: {0} is the app ID key, {1} the escaped Apple ID and {2}
		/// the escaped password. The reply is asked for as a plist so it can be parsed like the
		/// portal replies.
		/// </summary>
		const string AppleDeveloperAuthFormDataFormat = "appIdKey={0}&userLocale=en_US&protocolVersion=A1234&appleId={1}&password={2}&format=plist";
		const string AppleDeveloperAuthUri = "https://idmsa.apple.com/IDMSWebAuth/clientDAW.cgi";

		/// <summary>
		/// URI for platform-scoped calls: {0} is the protocol version, {1} the platform such as ios
		/// or mac, {2} the action name and {3} the client ID. For example, listDevices on ios
		/// yields .../services/{version}/ios/listDevices.action?clientId={id}.
		/// </summary>
		const string AppleWebRequestPlatformActionUriFormat = "https://developerservices2.apple.com/services/{0}/{1}/{2}.action?clientId={3}";
		/// <summary>
		/// Same as the platform form but without the platform segment; used for account-wide
		/// actions such as viewDeveloper, listTeams and listShoeboxIds.
		/// </summary>
		const string AppleWebRequestActionUriFormat = "https://developerservices2.apple.com/services/{0}/{1}.action?clientId={2}";

		/// <summary>
		/// Sent as appIdKey in the login form only; portal calls do not use it.
		/// </summary>
		const string AppleXcodeAppIdKey = "YOUR_APPLE_APP_ID_KEY";
		/// <summary>
		/// Sent twice on every portal call: as the clientId query parameter in the URI and as
		/// clientId inside each request plist built by GenerateRequest.
		/// </summary>
		const string AppleClientId = "YOUR_APPLE_CLIENT_ID";
		/// <summary>
		/// Used as the version segment of every portal URI and as protocolVersion in each request
		/// plist; the login form carries its own protocolVersion value instead.
		/// </summary>
		const string AppleProtocolVersion = "QH65B2";

		/// <summary>
		/// Most values share bit 0x1, so HasFlag on a composite value tests several bits at once.
		/// HasFlag(ListAppIds) needs 0x3, and 0x203 (ListProvisioningProfiles) contains 0x3, so
		/// asking for profiles also syncs app IDs, which the profile sync then reads from ctx.Apps.
		/// Every value from ListTeams to DownloadAllTheThings includes 0x1, so each of them also
		/// refreshes the team list first.
		/// </summary>
		[Flags]
		enum AppleDeveloperServiceActions {
			ListTeams                        = 0x00000001,
			ListAppIds                       = 0x00000003,
			ListDevices                      = 0x00000005,
			ListMerchants                    = 0x00000009,
			ListShoeboxIds                   = 0x00000011,
			ListApplicationGroups            = 0x00000021,
			DownloadDevelopmentCerts         = 0x00000041,
			DownloadDistributionCerts        = 0x00000081,
			DownloadInstallerCerts           = 0x00000101,
			/// <summary>
			/// Union of the three certificate values (0x41 | 0x81 | 0x101). SyncAlotOfCertificates
			/// deletes stale local certificates only when HasFlag of this whole value holds.
			/// </summary>
			DownloadAllCertificates          = 0x000001C1,
			ListProvisioningProfiles         = 0x00000203,
			DownloadProvisioningProfiles     = 0x00000603,
			DownloadTeamProvisioningProfiles = 0x00000A03,
			/// <summary>
			/// Covers every bit of the values above, so each list and download step in
			/// GetRequestedInfo runs.
			/// </summary>
			DownloadAllTheThings             = 0x00000FFF,

			/// <summary>
			/// These values share no bit with the low group, so none of them makes GetRequestedInfo
			/// run a sync step.
			/// </summary>
			AddDevice                        = 0x00010000,
			AddAppId                         = 0x00020000,
			UpdateAppId                      = 0x00040000,
			AddApplicationGroup              = 0x00080000,
			AssignApplicationGroupToAppId    = 0x00100000,
			AddMerchant                      = 0x00200000,
			AddMerchantForAppId              = 0x00400000
		}

		/// <summary>
		/// Sets the order of the per-platform passes in each Sync step. Safari is handled by
		/// HasAccessToPlatform and GetPlatformDisplayName but is not iterated here.
		/// </summary>
		static readonly string[] Platforms = new string[] { "ios", "mac" };
		/// <summary>
		/// Downloaded on each certificate sync and appended to ctx.RootCertificates as
		/// X509Certificate2 objects.
		/// </summary>
		static readonly string[] RootCAs = new string[] {
			"https://developer.apple.com/certificationauthority/DeveloperIDCA.cer",
			"https://developer.apple.com/certificationauthority/AppleWWDRCA.cer",
		};

		public static Uri GetWebUriForUser (string user)
		{
			string escaped = Uri.EscapeDataString (user);
			return new Uri ("https://" + escaped + "@idmsa.apple.com/?auth=form");
		}

		/// <summary>
		/// Builds the fields every portal request carries. Each call creates a new GUID requestId,
		/// so every retry of an action sends a fresh ID. Callers then add teamId and their
		/// action-specific keys to the returned dictionary.
		/// </summary>
		static PDictionary GenerateRequest ()
		{
			var request = new PDictionary ();
			var userLocale = new PArray ();

			userLocale.Add (new PString ("en_US"));

			request.Add ("clientId", new PString (AppleClientId));
			request.Add ("protocolVersion", new PString (AppleProtocolVersion));
			request.Add ("requestId", new PString (Guid.NewGuid ().ToString ()));
			request.Add ("userLocale", userLocale);

			return request;
		}

		/// <summary>
		/// Copies in 4 KB chunks and stops when Read returns 0. The token is checked after each
		/// read, so a cancelled run stops mid-download with OperationCanceledException instead of
		/// reading the whole body.
		/// </summary>
		static void CopyTo (Stream from, Stream to, CancellationToken cancellationToken)
		{
			byte[] buf = new byte[4096];
			int n;

			while ((n = from.Read (buf, 0, buf.Length)) > 0) {
				cancellationToken.ThrowIfCancellationRequested ();
				to.Write (buf, 0, n);
			}
		}

		/// <summary>
		/// Sends one portal call and returns the parsed plist, with its resultCode in code. It
		/// throws on transport errors, on a body that is not a dictionary and on a missing
		/// resultCode. Any non-zero code is left for the caller to interpret.
		/// </summary>
		static PDictionary RequestPlist (AppleDeveloperServicesContext ctx, string uri, PObject post, out int code)
		{
			var request = (HttpWebRequest) WebRequest.Create (new Uri(uri));
			// A null post makes a GET. Every caller in this class passes a request plist, so all
			// portal calls are POSTs.
			request.Method = post != null ? "POST" : "GET";
			request.ContentType = "text/x-xml-plist";
			request.Accept = "text/x-xml-plist";
			request.AllowAutoRedirect = true;
			request.UserAgent = "Xcode";
			request.KeepAlive = true;

			// Only POSTs get the cookie container, so the myacinfo cookie that LoginAsync stored
			// reaches the portal only on POST requests.
			if (post != null) {
				request.Headers.Add ("Accept-Language", "en-us");
				request.AutomaticDecompression = DecompressionMethods.GZip;
				request.ServicePoint.Expect100Continue = false;
				request.CookieContainer = ctx.Cookies;
			}

			// Cancellation is checked before and after the body upload, so no response is awaited
			// for a run that was already cancelled.
			ctx.CancelToken.ThrowIfCancellationRequested ();
			if (post != null) {
				string xml = post.ToXml ();
				var buf = Encoding.UTF8.GetBytes (xml);
				var stream = request.GetRequestStream ();
				stream.Write (buf, 0, buf.Length);
			}
			ctx.CancelToken.ThrowIfCancellationRequested ();

			// The in-flight request is exposed on the context while GetResponse blocks. It is
			// reset in finally whether the call returns or throws.
			ctx.CurrentWebRequest = request;
			try {
				using (var response = request.GetResponse ()) {
					var stream = response.GetResponseStream ();
					ctx.CancelToken.ThrowIfCancellationRequested ();
					using (var memory = new MemoryStream ()) {
						CopyTo (stream, memory, ctx.CancelToken);
						memory.Seek (0, SeekOrigin.Begin);

						var plist = PObject.FromStream (memory) as PDictionary;
						PObject resultCode;

						if (plist == null || !plist.TryGetValue ("resultCode", out resultCode))
							throw new Exception ("Invalid response from Apple's Developer Portal.");

						// resultCode may arrive as a string or a number. A string such as "8500"
						// is parsed to 8500, a non-numeric string makes int.Parse throw
						// FormatException, and any other type fails the PNumber cast.
						if (resultCode is PString)
							code = int.Parse (((PString) resultCode).Value);
						else
							code = ((PNumber) resultCode).Value;

						return plist;
					}
				}
			} finally {
				ctx.CurrentWebRequest = null;
			}
		}

		#region UI Helper Methods

		/// <summary>
		/// Maps wire platform names to text for log messages; unknown names come back unchanged.
		/// </summary>
		static string GetPlatformDisplayName (string platform)
		{
			switch (platform) {
			case "safari": return "Safari";
			case "mac":    return "Mac";
			case "ios":    return "iOS";
			default:       return platform;
			}
		}

		/// <summary>
		/// Always throws. It uses the server's userString when present and keeps the result code on
		/// the exception so callers can tell failures apart.
		/// </summary>
		static void ThrowResponseError (PDictionary plist, int code)
		{
			PString errorMessage;

			if (!plist.TryGetValue ("userString", out errorMessage))
				errorMessage = new PString ("Unknown error.");

			throw new AppleDeveloperServicesException (errorMessage.Value, code);
		}

		#endregion UI Helper Methods

		#region Login Hackery

		/// <summary>
		/// Posts the login form and parses the plist reply the same way RequestPlist does. It sends
		/// a URL-encoded form body instead of a plist and sets no cookie container, because no
		/// session cookie exists yet.
		/// </summary>
		static PDictionary RequestCookie (AppleDeveloperServicesContext ctx, string passwd, out int code)
		{
			var request = (HttpWebRequest) WebRequest.Create (new Uri(AppleDeveloperAuthUri));
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.AutomaticDecompression = DecompressionMethods.GZip;
			request.Headers.Add ("Accept-Language", "en-us");
			request.Accept = "text/x-xml-plist";
			request.AllowAutoRedirect = true;
			request.UserAgent = "Xcode";
			request.KeepAlive = true;

			ctx.CancelToken.ThrowIfCancellationRequested ();
			// The Apple ID and password are escaped so characters such as & or + in a password
			// cannot split or change the form fields. The app ID key is inserted as is.
			string form = string.Format (AppleDeveloperAuthFormDataFormat, AppleXcodeAppIdKey, Uri.EscapeDataString (ctx.UserName), Uri.EscapeDataString (passwd));
			var buf = Encoding.UTF8.GetBytes (form);
			var stream = request.GetRequestStream ();
			stream.Write (buf, 0, buf.Length);
			ctx.CancelToken.ThrowIfCancellationRequested ();

			ctx.CurrentWebRequest = request;
			try {
				using (var response = request.GetResponse ()) {
					var rstream = response.GetResponseStream ();
					ctx.CancelToken.ThrowIfCancellationRequested ();
					using (var memory = new MemoryStream ()) {
						CopyTo (rstream, memory, ctx.CancelToken);
						memory.Seek (0, SeekOrigin.Begin);

						var plist = PObject.FromStream (memory) as PDictionary;
						PObject resultCode;

						if (plist == null || !plist.TryGetValue ("resultCode", out resultCode))
							throw new Exception ("Invalid response from Apple's Developer Portal.");

						if (resultCode is PString)
							code = int.Parse (((PString) resultCode).Value);
						else
							code = ((PNumber) resultCode).Value;

						return plist;
					}
				}
			} finally {
				ctx.CurrentWebRequest = null;
			}
		}

		/// <summary>
		/// Repeats the login POST until the reply carries myacinfo. Code 0 without that key throws,
		/// 8500 waits 500 ms and tries again with no retry limit, and any other code throws through
		/// ThrowResponseError. So it either returns true with a cookie for path / on .apple.com, or
		/// throws.
		/// </summary>
		static bool TryGetCookie (AppleDeveloperServicesContext ctx, string passwd, out Cookie cookie)
		{
			PString myacinfo = null;

			do {
				PDictionary plist;
				int code;

				plist = RequestCookie (ctx, passwd, out code);
				switch (code) {
				case 0:
					// success
					if (!plist.TryGetValue ("myacinfo", out myacinfo))
						throw new Exception ("Failed to login to your Apple developer account.");
					break;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (plist, code);
					break;
				}
			} while (myacinfo == null);

			// The leading-dot domain .apple.com makes the cookie match the developerservices2 host
			// as well as the login host.
			cookie = new Cookie ("myacinfo", myacinfo.Value, "/", ".apple.com");

			return true;
		}

		/// <summary>
		/// Runs the login on a worker thread and stores the session cookie in ctx.Cookies, which
		/// every portal POST needs. Every public Async method starts with this task.
		/// </summary>
		static Task LoginAsync (AppleDeveloperServicesContext ctx)
		{
			var task = Task.Factory.StartNew (() => {
				bool retry = false;
				Cookie cookie;
				string pwd;

				do {
					// TryGetPassword gets false on the first pass and true on any later pass. If
					// it declines, cancelling the shared source also cancels every continuation
					// registered with ctx.CancelToken, and this task ends as Canceled.
					if (!ctx.TryGetPassword (retry, out pwd)) {
						ctx.CancelSource.Cancel ();
						ctx.CancelToken.ThrowIfCancellationRequested ();
					}

					retry = true;
				} while (!TryGetCookie (ctx, pwd, out cookie));

				ctx.Cookies.Add (cookie);
			}, ctx.CancelToken);

			return task;
		}

		#endregion Login Hackery

		#region Sync* Methods

		/// <summary>
		/// Replaces ctx.Teams with the server's list, then deletes local roles and teams whose
		/// primary keys are not among those just returned. If the server returns no teams, every
		/// local role and team of the developer is deleted.
		/// </summary>
		static void SyncAlotOfTeams (AppleDeveloperServicesContext ctx)
		{
			// Local records are read before the server call so the delete passes compare the old
			// state against the new list.
			var existingRoles = DeveloperPortal.GetRoles (ctx.Developer).ToList ();
			var existingTeams = DeveloperPortal.GetTeams (existingRoles).ToList ();
			var validPrimaryKeys = new HashSet<int> ();
			var validTeamPrimaryKeys = new HashSet<int> ();

			// Get a list of all teams associated with the developer's account
			ctx.Teams = ListTeams (ctx);

			// Role keys are gathered from every role of every returned team, so a local role
			// survives only if its team is still listed.
			foreach (var team in ctx.Teams) {
				foreach (var role in team.Roles)
					validPrimaryKeys.Add (role.PrimaryKey);

				validTeamPrimaryKeys.Add (team.PrimaryKey);
			}

			foreach (var role in existingRoles) {
				if (!validPrimaryKeys.Contains (role.PrimaryKey))
					DeveloperPortal.Delete (role);
			}

			foreach (var team in existingTeams) {
				if (!validTeamPrimaryKeys.Contains (team.PrimaryKey))
					DeveloperPortal.Delete (team);
			}
		}

		/// <summary>
		/// Each platform has its own member and admin roles, and AGENT grants access on all three.
		/// Any other platform name is denied.
		/// </summary>
		static bool HasAccessToPlatform (AppleTeam team, string platform)
		{
			switch (platform) {
			case "ios":
				return team.Roles.Any (x => x.Role == "TEAM_MEMBER"
					|| x.Role == "TEAM_ADMIN"
					|| x.Role == "AGENT");
			case "mac":
				return team.Roles.Any (x => x.Role == "MAC_PROGRAM_TEAM_MEMBER"
					|| x.Role == "MAC_PROGRAM_TEAM_ADMIN"
					|| x.Role == "AGENT");
			case "safari":
				return team.Roles.Any (x => x.Role == "SAFARI_PROGRAM_TEAM_MEMBER"
					|| x.Role == "SAFARI_PROGRAM_TEAM_ADMIN"
					|| x.Role == "AGENT");
			default:
				return false;
			}
		}

		/// <summary>
		/// For each platform where the team has an active membership and a matching role, lists
		/// devices and appends them to ctx.Devices; Mac is skipped for In-House teams. Afterwards,
		/// local devices whose keys were not seen are deleted. This includes devices of a platform
		/// that was skipped or whose listing failed.
		/// </summary>
		static void SyncAlotOfDevices (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var existingDevices = DeveloperPortal.GetDevices (team).ToList ();
			var validPrimaryKeys = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (!HasActiveMembership (team, platform))
					continue;

				if (!HasAccessToPlatform (team, platform))
					continue;

				if (platform == "mac" && team.Type == "In-House")
					continue;

				try {
					var devices = ListDevicesForTeam (ctx, team, platform);
					if (devices == null)
						continue;

					foreach (var device in devices) {
						validPrimaryKeys.Add (device.PrimaryKey);
						ctx.Devices.Add (device);
					}
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ("Error listing devices for {0} {1}: {2}", GetPlatformDisplayName (platform), team.Type, ex);
				}
			}

			foreach (var device in existingDevices) {
				if (!validPrimaryKeys.Contains (device.PrimaryKey))
					DeveloperPortal.Delete (device);
			}
		}

		/// <summary>
		/// Same filter, list and delete pattern as SyncAlotOfDevices, writing to ctx.Apps.
		/// SyncAlotOfProvisioningProfiles later reads these apps for the same team.
		/// </summary>
		static void SyncAlotOfAppIds (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var existingApps = DeveloperPortal.GetAppIds (team).ToList ();
			var validPrimaryKeys = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (!HasActiveMembership (team, platform))
					continue;

				if (!HasAccessToPlatform (team, platform))
					continue;

				if (platform == "mac" && team.Type == "In-House")
					continue;

				try {
					var apps = ListAppIdsForTeam (ctx, team, platform);
					if (apps == null)
						continue;

					foreach (var app in apps) {
						validPrimaryKeys.Add (app.PrimaryKey);
						ctx.Apps.Add (app);
					}
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ("Error listing AppIDs for {0} {1}: {2}", GetPlatformDisplayName (platform), team.Type, ex);
				}
			}

			foreach (var app in existingApps) {
				if (!validPrimaryKeys.Contains (app.PrimaryKey))
					DeveloperPortal.Delete (app);
			}
		}

		/// <summary>
		/// Application groups are listed only for iOS. The mac pass is skipped before any
		/// membership check, so a Mac-only team gets no groups and all of its local groups are
		/// deleted.
		/// </summary>
		static void SyncAlotOfApplicationGroups (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var existingGroups = DeveloperPortal.GetApplicationGroups (team).ToList ();
			var validPrimaryKeys = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (platform == "mac")
					continue;

				if (!HasActiveMembership (team, platform))
					continue;

				if (!HasAccessToPlatform (team, platform))
					continue;

				try {
					var groups = ListApplicationGroupsForTeam (ctx, team, platform);
					if (groups == null)
						continue;

					foreach (var group in groups) {
						validPrimaryKeys.Add (group.PrimaryKey);
						ctx.ApplicationGroups.Add (group);
					}
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ("Error listing application groups for {0} {1}: {2}", GetPlatformDisplayName (platform), team.Type, ex);
				}
			}

			foreach (var group in existingGroups) {
				if (!validPrimaryKeys.Contains (group.PrimaryKey))
					DeveloperPortal.Delete (group);
			}
		}

		/// <summary>
		/// Merchants follow the same iOS-only rule as application groups; the list comes from the
		/// listOMCs action.
		/// </summary>
		static void SyncAlotOfMerchants (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var existingMerchants = DeveloperPortal.GetMerchants (team).ToList ();
			var validPrimaryKeys = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (platform == "mac")
					continue;

				if (!HasActiveMembership (team, platform))
					continue;

				if (!HasAccessToPlatform (team, platform))
					continue;

				try {
					var merchants = ListMerchantsForTeam (ctx, team, platform);
					if (merchants == null)
						continue;

					foreach (var merchant in merchants) {
						validPrimaryKeys.Add (merchant.PrimaryKey);
						ctx.Merchants.Add (merchant);
					}
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ("Error listing merchants for {0} {1}: {2}", GetPlatformDisplayName (platform), team.Type, ex);
				}
			}

			foreach (var merchant in existingMerchants) {
				if (!validPrimaryKeys.Contains (merchant.PrimaryKey))
					DeveloperPortal.Delete (merchant);
			}
		}

		/// <summary>
		/// Shoebox IDs use the account-wide URI, so there is one request per team with no platform
		/// checks. Unlike the other steps, a portal error here is not caught. It goes to
		/// GetRequestedInfo and skips the remaining steps for this team.
		/// </summary>
		static void SyncAlotOfShoeboxes (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var existingShoeboxes = DeveloperPortal.GetShoeboxes (team).ToList ();
			var validPrimaryKeys = new HashSet<int> ();

			var shoeboxes = ListShoeboxIdsForTeam (ctx, team);
			if (shoeboxes != null) {
				foreach (var shoebox in shoeboxes) {
					validPrimaryKeys.Add (shoebox.PrimaryKey);
					ctx.Shoeboxes.Add (shoebox);
				}
			}

			foreach (var shoebox in existingShoeboxes) {
				if (!validPrimaryKeys.Contains (shoebox.PrimaryKey))
					DeveloperPortal.Delete (shoebox);
			}
		}

		/// <summary>
		/// Downloads one kind of certificate and records its keys in the shared valid set so the
		/// final delete pass keeps them. certificateType becomes part of the action name, so
		/// "Installer" calls downloadInstallerCerts.
		/// </summary>
		static void CollectCertificatesForTeam (AppleDeveloperServicesContext ctx, ISet<int> valid, AppleTeam team, string platform, string certificateType)
		{
			var certificates = DownloadCertificatesForTeam (ctx, team, platform, certificateType);
			if (certificates == null)
				return;

			foreach (var certificate in certificates) {
				valid.Add (certificate.PrimaryKey);
				ctx.Certificates.Add (certificate);
			}
		}

		/// <summary>
		/// A team may have several memberships; only one for this exact platform with status active
		/// counts.
		/// </summary>
		static bool HasActiveMembership (AppleTeam team, string platform)
		{
			foreach (var membership in team.Memberships) {
				if (membership.Platform == platform && membership.Status == "active")
					return true;
			}

			return false;
		}

		/// <summary>
		/// These certificate kinds need an admin role or AGENT; plain team members do not qualify.
		/// </summary>
		static bool CanDownloadCertificates (AppleTeam team, string platform)
		{
			switch (platform) {
			case "ios":
				return team.Roles.Any (x => x.Role == "TEAM_ADMIN" || x.Role == "AGENT");
			case "mac":
				return team.Roles.Any (x => x.Role == "MAC_PROGRAM_TEAM_ADMIN" || x.Role == "AGENT");
			default:
				return false;
			}
		}

		/// <summary>
		/// Fetches each root authority file with a plain GET, with no plist and no cookie. The raw
		/// bytes are loaded as an X509Certificate2, which throws CryptographicException if the body
		/// is not a certificate.
		/// </summary>
		static void DownloadRootCertificates (AppleDeveloperServicesContext ctx)
		{
			foreach (var rootCA in RootCAs) {
				var request = (HttpWebRequest) WebRequest.Create (rootCA);
				request.Method = "GET";
				request.UserAgent = "Xcode";
				request.Accept = "*/*";
				request.AllowAutoRedirect = true;
				request.Headers.Add ("Accept-Language", "en-us");
				request.AutomaticDecompression = DecompressionMethods.GZip;
				request.ServicePoint.Expect100Continue = false;

				ctx.CancelToken.ThrowIfCancellationRequested ();
				ctx.CurrentWebRequest = request;
				try {
					using (var response = request.GetResponse ()) {
						var stream = response.GetResponseStream ();
						ctx.CancelToken.ThrowIfCancellationRequested ();
						using (var memory = new MemoryStream ()) {
							CopyTo (stream, memory, ctx.CancelToken);
							ctx.RootCertificates.Add (new X509Certificate2 (memory.ToArray ()));
						}
					}
				} finally {
					ctx.CurrentWebRequest = null;
				}
			}
		}

		/// <summary>
		/// Collects certificates for each platform according to which certificate bits are set in
		/// actions, using one valid-key set for all kinds and platforms. Stale local certificates
		/// are deleted only when all three certificate bits are requested. With actions =
		/// DownloadDevelopmentCerts (0x41), HasFlag(0x1C1) is false and nothing is deleted, since a
		/// partial download cannot show which missing certificates are really gone.
		/// </summary>
		static void SyncAlotOfCertificates (AppleDeveloperServicesContext ctx, AppleTeam team, AppleDeveloperServiceActions actions)
		{
			var existingCertificates = DeveloperPortal.GetCertificates (team).ToList ();
			var validPrimaryKeys = new HashSet<int> ();

			// Root authorities are downloaded first, before any membership or role check for this
			// team.
			DownloadRootCertificates (ctx);

			foreach (var platform in Platforms) {
				if (!HasActiveMembership (team, platform))
					continue;

				if (!HasAccessToPlatform (team, platform))
					continue;

				if (actions.HasFlag (AppleDeveloperServiceActions.DownloadDevelopmentCerts)) {
					// In-House teams are skipped for development certificates.
					if (team.Type != "In-House") {
						try {
							// Note: We use this request instead of The "Download development certs" request because
							// this one also downloads certificates with expiration dates in the past.
							var certificates = ListAllDevelopmentCertsForTeam (ctx, team, platform);
							if (certificates != null) {
								foreach (var certificate in certificates) {
									validPrimaryKeys.Add (certificate.PrimaryKey);
									ctx.Certificates.Add (certificate);
								}
							}
						} catch (AppleDeveloperServicesException ex) {
							LoggingService.LogWarning ("Error listing development certificates for {0} {1}: {2}", GetPlatformDisplayName (platform), team.Type, ex);
						}
					}
				}

				if (actions.HasFlag (AppleDeveloperServiceActions.DownloadDistributionCerts)) {
					// In-House teams are skipped for distribution certificates.
					if (team.Type != "In-House") {
						if (CanDownloadCertificates (team, platform)) {
							try {
								CollectCertificatesForTeam (ctx, validPrimaryKeys, team, platform, "Distribution");
							} catch (AppleDeveloperServicesException ex) {
								LoggingService.LogWarning ("Error downloading {0} Distribution certificates: {1}", GetPlatformDisplayName (platform), ex);
							}
						}
					}
				}

				// Installer and Direct certificates exist only for Mac. In-House teams and users
				// without an admin or AGENT role get none of them.
				if (platform == "mac" && team.Type != "In-House") {
					if (CanDownloadCertificates (team, platform)) {
						if (actions.HasFlag (AppleDeveloperServiceActions.DownloadInstallerCerts)) {
							try {
								CollectCertificatesForTeam (ctx, validPrimaryKeys, team, platform, "Installer");
							} catch (AppleDeveloperServicesException ex) {
								LoggingService.LogWarning ("Error downloading Mac Installer certificates: {0}", ex);
							}
						}

						// Agents can also request 'Direct' (i.e. non-App Store) OS X Distribution certificates
						if (team.Roles.Any (role => role.Role == "AGENT")) {
							if (actions.HasFlag (AppleDeveloperServiceActions.DownloadDistributionCerts)) {
								try {
									CollectCertificatesForTeam (ctx, validPrimaryKeys, team, platform, "DirectDistribution");
								} catch (AppleDeveloperServicesException ex) {
									LoggingService.LogWarning ("Error downloading Mac Direct Distribution certificates: {0}", ex);
								}
							}

							if (actions.HasFlag (AppleDeveloperServiceActions.DownloadInstallerCerts)) {
								try {
									CollectCertificatesForTeam (ctx, validPrimaryKeys, team, platform, "DirectInstaller");
								} catch (AppleDeveloperServicesException ex) {
									LoggingService.LogWarning ("Error downloading Mac Direct Installer certificates: {0}", ex);
								}
							}
						}
					}
				}
			}

			if (actions.HasFlag (AppleDeveloperServiceActions.DownloadAllCertificates)) {
				foreach (var certificate in existingCertificates) {
					if (!validPrimaryKeys.Contains (certificate.PrimaryKey))
						DeveloperPortal.Delete (certificate);
				}
			}
		}

		/// <summary>
		/// Lists each platform's profiles, downloads the full profile for any entry that came
		/// without data, then requests a team profile for every app ID of this team in ctx.Apps.
		/// All keys seen go into one set, and local profiles not in it are deleted at the end.
		/// </summary>
		static void SyncAlotOfProvisioningProfiles (AppleDeveloperServicesContext ctx, AppleTeam team, AppleDeveloperServiceActions actions)
		{
			var existingProvisioningProfiles = DeveloperPortal.GetProvisioningProfiles (team).ToList ();
			var validPrimaryKeys = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (!HasActiveMembership (team, platform))
					continue;

				if (!HasAccessToPlatform (team, platform))
					continue;

				if (platform == "mac" && team.Type == "In-House")
					continue;

				try {
					var profiles = ListProvisioningProfilesForTeam (ctx, team, platform);
					if (profiles == null)
						continue;

					for (int i = 0; i < profiles.Count; i++) {
						var profile = profiles[i];

						try {
							// If the download returns null, the listed entry is kept even though
							// it still has no data.
							if (profile.ProfileData == null) {
								var download = DownloadProvisioningProfile (ctx, profile);
								if (download != null)
									profile = download;
							}

							validPrimaryKeys.Add (profile.PrimaryKey);
							ctx.ProvisioningProfiles.Add (profile);
						} catch (AppleDeveloperServicesException ex) {
							LoggingService.LogWarning ("Error downloading {0} Team Provisioning Profile for UUID {1}: {2}", GetPlatformDisplayName (platform), profile.Uuid, ex);
						}
					}
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ("Error getting a list of {0} Team Provisioning Profiles: {1}", GetPlatformDisplayName (platform), ex);
				}
			}

			// Extra precaution
			foreach (var app in ctx.Apps.Where (x => x.ZTeam == team.PrimaryKey)) {
				try {
					// Note: This request fails on iOS apps that do not have any capabilities set
					var profile = DownloadTeamProvisioningProfile (ctx, app);
					if (profile == null)
						continue;

					// HashSet.Add returns false for a key already seen, so a team profile that
					// also came from the list is not added twice.
					if (validPrimaryKeys.Add (profile.PrimaryKey))
						ctx.ProvisioningProfiles.Add (profile);
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ("Error downloading Team Provisioning Profile for AppID {0}: {1}", app.Identifier, ex);
				}
			}

			foreach (var profile in existingProvisioningProfiles) {
				if (!validPrimaryKeys.Contains (profile.PrimaryKey))
					DeveloperPortal.Delete (profile);
			}
		}

		/// <summary>
		/// Fetches the developer, refreshes teams when asked, then runs the selected steps for each
		/// team in a fixed order: devices, app IDs, merchants, shoeboxes, groups, certificates,
		/// profiles. A failure stops the remaining steps for that team only. The first exception is
		/// kept and rethrown after every team has been tried; later exceptions are dropped.
		/// </summary>
		static void GetRequestedInfo (AppleDeveloperServicesContext ctx, AppleDeveloperServiceActions actions)
		{
			ctx.Developer = ViewDeveloper (ctx);

			if (actions.HasFlag (AppleDeveloperServiceActions.ListTeams))
				SyncAlotOfTeams (ctx);

			List<AppleTeam> teams;

			// With SpecificTeam set, only the first team in ctx.Teams equal to it is processed. If
			// none matches, no per-team step runs.
			if (ctx.SpecificTeam != null) {
				teams = new List<AppleTeam> ();

				foreach (var team in ctx.Teams) {
					if (team.Equals (ctx.SpecificTeam)) {
						teams.Add (team);
						break;
					}
				}
			} else {
				teams = ctx.Teams;
			}

			Exception ex = null;

			foreach (var team in teams) {
				try {
					if (actions.HasFlag (AppleDeveloperServiceActions.ListDevices))
						SyncAlotOfDevices (ctx, team);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListAppIds))
						SyncAlotOfAppIds (ctx, team);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListMerchants))
						SyncAlotOfMerchants (ctx, team);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListShoeboxIds))
						SyncAlotOfShoeboxes (ctx, team);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListApplicationGroups))
						SyncAlotOfApplicationGroups (ctx, team);

					if ((actions & AppleDeveloperServiceActions.DownloadAllCertificates) != 0)
						SyncAlotOfCertificates (ctx, team, actions);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListProvisioningProfiles))
						SyncAlotOfProvisioningProfiles (ctx, team, actions);
				} catch (Exception outer) {
					if (ex == null)
						ex = outer;
				}
			}

			if (ex != null)
				throw ex;
		}

		#endregion Sync* Methods

		#region View* Methods

		/// <summary>
		/// Loops until the portal answers. Code 0 parses the developer record, passing ctx.UserName
		/// to the parser; 8500 waits 500 ms and repeats with a new request; any other code throws.
		/// </summary>
		static AppleDeveloper ViewDeveloper (AppleDeveloperServicesContext ctx)
		{
			string uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "viewDeveloper", AppleClientId);
			PDictionary response, dictionary;
			int code;

			for (;;) {
				var request = GenerateRequest ();

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("developer", out dictionary) || !AppleDeveloper.TryParse (dictionary, ctx.UserName, out AppleDeveloper developer))
						throw new Exception ("Failed to get the developer information for your Apple developer account.");

					return developer;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		#endregion View* Methods

		#region List* Methods

		/// <summary>
		/// Same retry loop as ViewDeveloper; entries that are not dictionaries or fail
		/// AppleTeam.TryParse are skipped. Unlike the team-scoped list calls, code 4100 is not
		/// treated as an empty result and throws.
		/// </summary>
		static List<AppleTeam> ListTeams (AppleDeveloperServicesContext ctx)
		{
			string uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "listTeams", AppleClientId);
			var teams = new List<AppleTeam> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("teams", out PArray plist))
						throw new Exception ("Failed to get a list of teams for your Apple developer account.");

					foreach (var dict in plist.OfType<PDictionary> ()) {
						if (!AppleTeam.TryParse (dict, out AppleTeam team))
							continue;

						teams.Add (team);
					}

					return teams;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		 }

		/// <summary>
		/// Lists app IDs for one team and platform, and each retry sends a fresh request with the
		/// team ID. Code 4100 returns the empty list instead of throwing, and entries that fail to
		/// parse are dropped.
		/// </summary>
		static List<AppleApp> ListAppIdsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listAppIds", AppleClientId);
			var appIds = new List<AppleApp> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("appIds", out PArray plist))
						throw new Exception ("Failed to get a list of AppIds associated with your Apple developer account.");

					foreach (var dict in plist.OfType<PDictionary> ()) {
						if (!AppleApp.TryParse (dict, team, out AppleApp appId))
							continue;

						appIds.Add (appId);
					}

					return appIds;
				case 4100:
					// No results? Odd error code...
					return appIds;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Same loop as ListAppIdsForTeam, reading the applicationGroupList array.
		/// </summary>
		static List<AppleAppGroup> ListApplicationGroupsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listApplicationGroups", AppleClientId);
			var groups = new List<AppleAppGroup> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("applicationGroupList", out PArray plist))
						throw new Exception ("Failed to get a list of Application Groups associated with your Apple developer account.");

					foreach (var entry in plist.OfType<PDictionary> ()) {
						if (!AppleAppGroup.TryParse (entry, team, out AppleAppGroup group))
							continue;

						groups.Add (group);
					}

					return groups;
				case 4100:
					// No results? Odd error code...
					return groups;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Signs in, then syncs teams and application groups into the context. t.Wait() rethrows a
		/// login failure, so this continuation faults instead of running without a session cookie.
		/// </summary>
		public static Task ListApplicationGroupsAsync (AppleDeveloperServicesContext ctx)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListApplicationGroups);
			}, ctx.CancelToken);

			return task;
		}

		/// <summary>
		/// Same loop as ListAppIdsForTeam, reading the devices array.
		/// </summary>
		static List<AppleDevice> ListDevicesForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listDevices", AppleClientId);
			var devices = new List<AppleDevice> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("devices", out PArray plist))
						throw new Exception ("Failed to get a list of devices associated with your Apple developer account.");

					foreach (var dictionary in plist.OfType<PDictionary> ()) {
						if (!AppleDevice.TryParse (dictionary, team, out AppleDevice device))
							continue;

						devices.Add (device);
					}

					return devices;
				case 4100:
					// No results? Odd error code...
					return devices;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Merchants are listed with the listOMCs action and read from identifierList.
		/// </summary>
		static List<AppleMerchant> ListMerchantsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listOMCs", AppleClientId);
			var merchants = new List<AppleMerchant> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("identifierList", out PArray plist))
						throw new Exception ("Failed to get a list of Merchant identifiers associated with your Apple developer account.");

					foreach (var dictionary in plist.OfType<PDictionary> ()) {
						if (!AppleMerchant.TryParse (dictionary, team, out AppleMerchant merchant))
							continue;

						merchants.Add (merchant);
					}

					return merchants;
				case 4100:
					// No results? Odd error code...
					return merchants;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Signs in, then syncs teams and merchants; a login failure is rethrown by t.Wait() and
		/// faults the task.
		/// </summary>
		public static Task ListMerchantsAsync (AppleDeveloperServicesContext ctx)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListMerchants);
			}, ctx.CancelToken);

			return task;
		}

		/// <summary>
		/// Uses the account-wide URI but still limits the request to one team through teamId in the
		/// body.
		/// </summary>
		static List<AppleShoebox> ListShoeboxIdsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			string uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "listShoeboxIds", AppleClientId);
			var shoeboxes = new List<AppleShoebox> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("shoeboxIdList", out PArray plist))
						throw new Exception ("Failed to get a list of PassBook Identifiers associated with your Apple developer account.");

					foreach (var dict in plist.OfType<PDictionary> ()) {
						if (!AppleShoebox.TryParse (dict, team, out AppleShoebox shoebox))
							continue;

						shoeboxes.Add (shoebox);
					}

					return shoeboxes;
				case 4100:
					// No results? Odd error code...
					return shoeboxes;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Signs in, then syncs teams and shoebox IDs into ctx.Shoeboxes.
		/// </summary>
		public static Task ListShoeboxIdsAsync (AppleDeveloperServicesContext ctx)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListShoeboxIds);
			}, ctx.CancelToken);

			return task;
		}

		#endregion List* methods

		#region Download* Methods

		/// <summary>
		/// Returns a single certificate read from the certificate key. Unlike the list calls it has
		/// no 4100 case, so that code throws.
		/// </summary>
		static AppleCertificate DownloadDevelopmentCertForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "downloadDevelopmentCert", AppleClientId);
			PDictionary response, dictionary;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("certificate", out dictionary) || !AppleCertificate.TryParse (dictionary, team, out AppleCertificate certificate))
						throw new Exception ("Failed to download the requested development certificate associated with your Apple developer account.");

					return certificate;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// The action name is built from certificateType, so "DirectDistribution" gives
		/// downloadDirectDistributionCerts; the error text uses the same type in lower case.
		/// </summary>
		static List<AppleCertificate> DownloadCertificatesForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string certificateType)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "download" + certificateType + "Certs", AppleClientId);
			var certificates = new List<AppleCertificate> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("certificates", out PArray dictionaries))
						throw new Exception ("Failed to download the " + certificateType.ToLowerInvariant () + " certificates associated with your Apple developer account.");

					foreach (var dict in dictionaries.OfType<PDictionary> ()) {
						if (!AppleCertificate.TryParse (dict, team, out AppleCertificate certificate))
							continue;

						certificates.Add (certificate);
					}

					return certificates;
				case 4100:
					// No results? Odd error code...
					return certificates;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Reads certificates from listAllDevelopmentCerts into the same kind of list that
		/// DownloadCertificatesForTeam returns; 4100 gives an empty list.
		/// </summary>
		static List<AppleCertificate> ListAllDevelopmentCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listAllDevelopmentCerts", AppleClientId);
			var certificates = new List<AppleCertificate> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("certificates", out PArray dictionaries))
						throw new Exception ("Failed to get a list of certificates associated with your Apple developer account.");

					foreach (var dictionary in dictionaries.OfType<PDictionary> ()) {
						if (!AppleCertificate.TryParse (dictionary, team, out AppleCertificate certificate))
							continue;

						certificates.Add (certificate);
					}

					return certificates;
				case 4100:
					// No results? Odd error code...
					return certificates;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Lists profile metadata for one team and platform. Entries may lack ProfileData, which
		/// the sync then downloads one by one.
		/// </summary>
		static List<AppleProvisioningProfile> ListProvisioningProfilesForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listProvisioningProfiles", AppleClientId);
			var profiles = new List<AppleProvisioningProfile> ();
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				// Inactive profiles are requested too, so the sync keeps their local copies
				// instead of deleting them.
				request.Add ("includeInactiveProfiles", new PBoolean (true));
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("provisioningProfiles", out PArray plist))
						throw new Exception ("Failed to get a list of provisioning profiles associated with your Apple developer account.");

					foreach (var dict in plist.OfType<PDictionary> ()) {
						if (!AppleProvisioningProfile.TryParse (dict, team, out AppleProvisioningProfile profile))
							continue;

						profiles.Add (profile);
					}

					return profiles;
				case 4100:
					// No results? Odd error code...
					return profiles;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Fetches one profile by its ID, using the profile's own platform and team, and returns
		/// the newly parsed profile rather than the input object.
		/// </summary>
		static AppleProvisioningProfile DownloadProvisioningProfile (AppleDeveloperServicesContext ctx, AppleProvisioningProfile profile)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, profile.Platform, "downloadProvisioningProfile", AppleClientId);
			var team = profile.Team;
			PDictionary response, dictionary;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("provisioningProfileId", new PString (profile.Id));
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("provisioningProfile", out dictionary) || !AppleProvisioningProfile.TryParse (dictionary, team, out AppleProvisioningProfile downloadedProfile))
						throw new Exception ("Failed to download the requested provisioning profile associated with your Apple developer account.");

					return downloadedProfile;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Requests the team provisioning profile for one app ID on that app's platform and team;
		/// there is no 4100 case, so that code throws.
		/// </summary>
		static AppleProvisioningProfile DownloadTeamProvisioningProfile (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "downloadTeamProvisioningProfile", AppleClientId);
			var team = app.Team;
			PDictionary dict, response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("teamProvisioningProfile", out dict) || !AppleProvisioningProfile.TryParse (dict, team, out AppleProvisioningProfile profile))
						throw new Exception ("Failed to download the requested team provisioning profile associated with your Apple developer account.");

					return profile;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// After signing in, runs every sync step for all teams, or only for SpecificTeam when it
		/// is set.
		/// </summary>
		public static Task DownloadAllTheThingsAsync (AppleDeveloperServicesContext ctx)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.DownloadAllTheThings);
			}, ctx.CancelToken);

			return task;
		}

		#endregion Download* methods

		#region Add* Methods

		/// <summary>
		/// Creates an application group with the given name and identifier for the team. There is
		/// no 4100 case, so any non-zero code other than 8500 throws.
		/// </summary>
		static AppleAppGroup AddApplicationGroupForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addApplicationGroup", AppleClientId);
			PDictionary response, dictionary;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("identifier", new PString (identifier));
				request.Add ("name", new PString (name));
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("applicationGroup", out dictionary) || !AppleAppGroup.TryParse (dictionary, team, out AppleAppGroup group))
						throw new Exception ("Failed to add the application group to your Apple developer account.");

					return group;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Runs a three-stage chain: sign in, sync application groups, then reuse an existing group
		/// with the same team ID and identifier or create one. The result goes to
		/// ctx.AddedApplicationGroup. Each t.Wait() passes an earlier failure on instead of running
		/// the next stage on stale data.
		/// </summary>
		public static Task AddApplicationGroupAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListApplicationGroups);
			}, ctx.CancelToken).ContinueWith (t => {
				t.Wait ();

				foreach (var group in ctx.ApplicationGroups) {
					if (group.Team.Id == team.Id && group.Identifier == identifier) {
						ctx.AddedApplicationGroup = group;
						return;
					}
				}

				ctx.AddedApplicationGroup = AddApplicationGroupForTeam (ctx, team, platform, name, identifier);
			}, ctx.CancelToken);

			return task;
		}

		/// <summary>
		/// Sends the group IDs as one comma-separated string; groups g1 and g2 give "g1,g2", and an
		/// empty sequence sends an empty string. Success returns nothing.
		/// </summary>
		static void AssignApplicationGroupsToAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "assignApplicationGroupsToAppId", AppleClientId);
			string list = string.Join (",", groups.Select (group => group.Id));
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("applicationGroups", new PString (list));
				request.Add ("teamId", new PString (app.Team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					return;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Signs in and assigns at once, with no sync first, using the IDs the app and groups
		/// already hold.
		/// </summary>
		public static Task AssignApplicationGroupsToAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				AssignApplicationGroupsToAppId (ctx, app, groups);
			}, ctx.CancelToken);

			return task;
		}

		/// <summary>
		/// Registers a device for the team; the serial number is sent as deviceNumber.
		/// </summary>
		static AppleDevice AddDeviceForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string serialNumber)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addDevice", AppleClientId);
			PDictionary response, dictionary;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("deviceNumber", new PString (serialNumber));
				request.Add ("name", new PString (name));
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("device", out dictionary) || !AppleDevice.TryParse (dictionary, team, out AppleDevice device))
						throw new Exception ("Failed to add the device to your Apple developer account.");

					return device;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Signs in, syncs devices, then reuses a device with the same team ID, platform and serial
		/// number or registers a new one; the result goes to ctx.AddedDevice. The name is not
		/// compared, so a device that already exists keeps its old name.
		/// </summary>
		public static Task AddDeviceAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string serialNumber)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListDevices);
			}, ctx.CancelToken).ContinueWith (t => {
				t.Wait ();

				foreach (var device in ctx.Devices) {
					if (device.Team.Id == team.Id && device.Platform == platform && device.SerialNumber == serialNumber) {
						ctx.AddedDevice = device;
						return;
					}
				}

				ctx.AddedDevice = AddDeviceForTeam (ctx, team, platform, name, serialNumber);
			}, ctx.CancelToken);

			return task;
		}

		/// <summary>
		/// Creates a merchant through addOMC and parses the omcId dictionary in the reply.
		/// </summary>
		static AppleMerchant AddMerchantForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addOMC", AppleClientId);
			PDictionary response, dictionary;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("identifier", new PString (identifier));
				request.Add ("name", new PString (name));
				request.Add ("teamId", new PString (team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("omcId", out dictionary) || !AppleMerchant.TryParse (dictionary, team, out AppleMerchant merchant))
						throw new Exception ("Failed to add the merchant to your Apple developer account.");

					return merchant;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Same chain as AddApplicationGroupAsync, for merchants. Matching uses only team ID and
		/// identifier, so platform and name are not compared.
		/// </summary>
		public static Task AddMerchantAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListMerchants);
			}, ctx.CancelToken).ContinueWith (t => {
				t.Wait ();

				foreach (var merchant in ctx.Merchants) {
					if (merchant.Team.Id == team.Id && merchant.Identifier == identifier) {
						ctx.AddedMerchant = merchant;
						return;
					}
				}

				ctx.AddedMerchant = AddMerchantForTeam (ctx, team, platform, name, identifier);
			}, ctx.CancelToken);

			return task;
		}

		/// <summary>
		/// Uses the same comma-joined list as AssignApplicationGroupsToAppId, sent as omcIds.
		/// </summary>
		static void AddMerchantsForAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "addOMCsForAppId", AppleClientId);
			string list = string.Join (",", merchants.Select (merchant => merchant.Id));
			PDictionary response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("omcIds", new PString (list));
				request.Add ("teamId", new PString (app.Team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					return;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Signs in and links the merchants at once, with no sync first.
		/// </summary>
		public static Task AddMerchantsForAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				AddMerchantsForAppId (ctx, app, merchants);
			}, ctx.CancelToken);

			return task;
		}

		/// <summary>
		/// Creates an app ID with an empty entitlements array, sending the app's name under both
		/// name and appIdName. It returns the server's parsed record, which carries the new portal
		/// ID, rather than the input object.
		/// </summary>
		static AppleApp AddAppId (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "addAppId", AppleClientId);
			PDictionary dictionary, response;
			int code;

			for (;;) {
				var request = GenerateRequest ();
				request.Add ("name", new PString (app.Name));
				request.Add ("appIdName", new PString (app.Name));
				request.Add ("entitlements", new PArray ());
				request.Add ("identifier", new PString (app.Identifier));
				request.Add ("teamId", new PString (app.Team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("appId", out dictionary) || !AppleApp.TryParse (dictionary, app.Team, out AppleApp appId))
						throw new Exception ("Failed to add the specified AppId to your Apple developer account.");

					return appId;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		#endregion Add* Methods

		#region Update* Methods

		/// <summary>
		/// Skips the network when there is nothing to change. A null feature returns app as is, and
		/// a current value of the same type that is an equal boolean or string also returns app.
		/// For example, current PBoolean true with value PBoolean true returns at once, while value
		/// false sends the request. Other value types are always sent.
		/// </summary>
		static AppleApp UpdateAppId (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			string uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "updateAppId", AppleClientId);
			PDictionary dictionary, response;
			int code;

			if (feature != null) {
				var current = app.Features.Where (x => x.Key == feature).Select (x => x.Value).FirstOrDefault ();

				if (current != null && current.Type == value.Type) {
					switch (value.Type) {
					case PObjectType.Boolean:
						if (((PBoolean) current).Value == ((PBoolean) value).Value)
							return app;
						break;
					case PObjectType.String:
						if (((PString) current).Value == ((PString) value).Value)
							return app;
						break;
					}
				}
			} else {
				return app;
			}

			for (;;) {
				var request = GenerateRequest ();
				// The feature name itself is the request key, next to appIdId and teamId.
				request.Add (feature, value.Clone ());
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("teamId", new PString (app.Team.Id));

				response = RequestPlist (ctx, uri, request, out code);
				switch (code) {
				case 0:
					// success
					if (!response.TryGetValue ("appId", out dictionary) || !AppleApp.TryParse (dictionary, app.Team, out AppleApp updatedApp))
						throw new Exception ("Failed to update the specified AppId associated with your Apple developer account.");

					return updatedApp;
				case 8500:
					// The server seems to need a moment, try again...
					Thread.Sleep (500);
					break;
				// Code 9310 returns the unchanged input app instead of a parsed reply.
				case 9310:
					// Nothing to do...
					return app;
				default:
					ThrowResponseError (response, code);
					break;
				}
			}
		}

		/// <summary>
		/// Runs four stages: sign in; sync app IDs; update the matching known app (same ZTeam,
		/// platform and identifier), or create the app ID and then update it; finally fetch the
		/// team provisioning profile for ctx.UpdatedApp. Using the synced app matters because
		/// UpdateAppId compares against its Features and sends its portal Id.
		/// </summary>
		public static Task UpdateAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			var task = LoginAsync (ctx).ContinueWith (t => {
				t.Wait ();

				GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListAppIds);
			}, ctx.CancelToken).ContinueWith (t => {
				t.Wait ();

				foreach (var known in ctx.Apps) {
					if (known.ZTeam == app.ZTeam && known.Platform == app.Platform && known.Identifier == app.Identifier) {
						ctx.UpdatedApp = UpdateAppId (ctx, known, feature, value);
						return;
					}
				}

				// The app is created first so UpdateAppId has a portal ID to send as appIdId.
				ctx.UpdatedApp = UpdateAppId (ctx, AddAppId (ctx, app), feature, value);
			}, ctx.CancelToken).ContinueWith (t => {
				t.Wait ();

				// Runs only after the previous stage has set ctx.UpdatedApp, since t.Wait()
				// rethrows any failure from it.
				DownloadTeamProvisioningProfile (ctx, ctx.UpdatedApp);
			}, ctx.CancelToken);

			return task;
		}

		#endregion Update* Methods
	}
}

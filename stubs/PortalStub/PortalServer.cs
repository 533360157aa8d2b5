/*
 * STAND-IN, for tests and the example only: a small replacement for Apple's sign-in service,
 * developer portal and root CA downloads, which cannot be reached here. It serves the three hosts
 * over http on a loopback port, as the proxy that stubs/PortalRedirect.cs sends the library's
 * requests to, and does the work on its own state: the seed portal.plist beside it, read and
 * answered with the library's plist types. Nothing is written back to the seed.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Xamarin.MacDev;

namespace PortalStub {
	public class PortalServer : IDisposable {
		/// <summary>
		/// For each list action, the team's array that it answers, also the reply key.
		/// </summary>
		static readonly Dictionary<string, string> Lists = new Dictionary<string, string> {
			{ "listDevices", "devices" },
			{ "listAppIds", "appIds" },
			{ "listApplicationGroups", "applicationGroupList" },
			{ "listOMCs", "identifierList" },
			{ "listShoeboxIds", "shoeboxIdList" },
			{ "listProvisioningProfiles", "provisioningProfiles" },
		};

		/// <summary>
		/// The keys of a portal request that are not an updateAppId feature.
		/// </summary>
		static readonly string[] RequestKeys = { "clientId", "protocolVersion", "requestId", "userLocale", "teamId", "appIdId" };

		readonly HttpListener listener = new HttpListener ();
		readonly HashSet<string> sessions = new HashSet<string> ();
		readonly Dictionary<string, byte[]> rootCAs = new Dictionary<string, byte[]> ();
		readonly TextWriter log;

		/// <summary>
		/// Loads the seed, makes the certificates and serves http://127.0.0.1:port/ until
		/// disposed, writing one line per request to log.
		/// </summary>
		public PortalServer (int port, TextWriter log)
		{
			using (var seed = File.OpenRead (Path.Combine (AppContext.BaseDirectory, "portal.plist")))
				State = (PDictionary) PObject.FromStream (seed);

			foreach (var certificate in Teams.SelectMany (team => Records (team, "certificates").OfType<PDictionary> ()))
				certificate.Add ("certContent", new PData (MakeCertificate (Text (certificate, "name"))));
			foreach (var name in new [] { "DeveloperIDCA", "AppleWWDRCA" })
				rootCAs.Add ("/certificationauthority/" + name + ".cer", MakeCertificate (name));

			this.log = log;
			// A proxied request names Apple's host, which only a wildcard prefix matches; the
			// loopback check in Handle keeps it to this machine.
			listener.Prefixes.Add ("http://+:" + port + "/");
			listener.Start ();
			new Thread (Serve) { IsBackground = true }.Start ();
		}

		/// <summary>
		/// The account and its teams, as seeded and as changed since.
		/// </summary>
		public PDictionary State { get; }

		/// <summary>
		/// An action to answer once with 8500, as a busy server does.
		/// </summary>
		public string BusyAction { get; set; }

		PDictionary Account => (PDictionary) State["account"];
		IEnumerable<PDictionary> Teams => ((PArray) State["teams"]).OfType<PDictionary> ();

		public PDictionary FindTeam (string teamId)
		{
			return Teams.FirstOrDefault (team => Text (team, "teamId") == teamId);
		}

		/// <summary>
		/// The team's array of one kind of record, made empty when the team has none.
		/// </summary>
		public static PArray Records (PDictionary team, string kind)
		{
			if (!team.TryGetValue (kind, out PArray records))
				team.Add (kind, records = new PArray ());

			return records;
		}

		static PDictionary Find (PDictionary team, string kind, string idKey, string id)
		{
			return Records (team, kind).OfType<PDictionary> ().FirstOrDefault (record => Text (record, idKey) == id);
		}

		/// <summary>
		/// The string under key, or null.
		/// </summary>
		public static string Text (PDictionary dict, string key)
		{
			return dict.TryGetValue (key, out PString value) ? value.Value : null;
		}

		static PDictionary Reply (int code, string key = null, PObject value = null)
		{
			var reply = new PDictionary ();

			reply.Add ("resultCode", new PNumber (code));
			if (key != null)
				reply.Add (key, value);

			return reply;
		}

		static PDictionary Refuse (int code, string userString)
		{
			return Reply (code, "userString", new PString (userString));
		}

		static PArray ToArray (IEnumerable<PObject> items)
		{
			var array = new PArray ();

			foreach (var item in items)
				array.Add (item);

			return array;
		}

		static string NewId ()
		{
			return Guid.NewGuid ().ToString ("N").Substring (0, 10).ToUpperInvariant ();
		}

		static byte[] MakeCertificate (string name)
		{
			using (var key = ECDsa.Create (ECCurve.NamedCurves.nistP256)) {
				var request = new CertificateRequest (new X500DistinguishedName ("CN=\"" + name.Replace ("\"", "") + "\""), key, HashAlgorithmName.SHA256);

				using (var certificate = request.CreateSelfSigned (DateTimeOffset.UtcNow.AddDays (-1), DateTimeOffset.UtcNow.AddYears (1)))
					return certificate.Export (X509ContentType.Cert);
			}
		}

		void Serve ()
		{
			while (true) {
				HttpListenerContext context;

				try {
					context = listener.GetContext ();
				} catch (Exception) {
					return;
				}

				try {
					Handle (context);
				} catch (Exception ex) {
					log.WriteLine ("error: {0}", ex.Message);
					context.Response.StatusCode = 500;
				} finally {
					context.Response.Close ();
				}
			}
		}

		void Handle (HttpListenerContext context)
		{
			var request = context.Request;
			var host = request.Url.Host;
			var action = Path.GetFileNameWithoutExtension (request.Url.AbsolutePath);
			var body = new MemoryStream ();
			string teamId = null;
			PDictionary reply;
			byte[] bytes;

			if (!IPAddress.IsLoopback (request.RemoteEndPoint.Address)) {
				context.Response.StatusCode = 403;
				return;
			}

			request.InputStream.CopyTo (body);
			body.Position = 0;

			if (host == "developer.apple.com" && rootCAs.TryGetValue (request.Url.AbsolutePath, out bytes)) {
				log.WriteLine ("{0} {1} - 0", host, action);
				context.Response.OutputStream.Write (bytes, 0, bytes.Length);
				return;
			} else if (action == BusyAction) {
				BusyAction = null;
				reply = Refuse (8500, "The service is busy. Please try again.");
			} else if (host == "idmsa.apple.com" && action == "clientDAW") {
				reply = SignIn (Encoding.UTF8.GetString (body.ToArray ()));
			} else if (host == "developerservices2.apple.com") {
				var segments = request.Url.Segments;
				var plist = (PDictionary) PObject.FromStream (body);

				teamId = Text (plist, "teamId");
				reply = Portal (request.Cookies["myacinfo"]?.Value, segments.Length == 5 ? segments[3].TrimEnd ('/') : null, action, plist);
			} else {
				context.Response.StatusCode = 404;
				return;
			}

			log.WriteLine ("{0} {1} {2} {3}", host, action, teamId ?? "-", ((PNumber) reply["resultCode"]).Value);
			bytes = Encoding.UTF8.GetBytes (reply.ToXml ());
			context.Response.ContentType = "text/x-xml-plist";
			context.Response.OutputStream.Write (bytes, 0, bytes.Length);
		}

		PDictionary SignIn (string form)
		{
			var fields = form.Split ('&').Select (field => field.Split ('=', 2)).ToDictionary (field => field[0], field => Uri.UnescapeDataString (field.Length > 1 ? field[1] : ""));

			if (fields.GetValueOrDefault ("appleId") != Text (Account, "appleId") || fields.GetValueOrDefault ("password") != Text (Account, "password"))
				return Refuse (-20101, "Your Apple ID or password was entered incorrectly.");

			var token = Guid.NewGuid ().ToString ("N");
			sessions.Add (token);

			return Reply (0, "myacinfo", new PString (token));
		}

		PDictionary Portal (string session, string platform, string action, PDictionary request)
		{
			if (session == null || !sessions.Contains (session))
				return Refuse (1100, "Your session has expired. Please sign in again.");

			if (action == "viewDeveloper")
				return Reply (0, "developer", Account["developer"]);

			if (action == "listTeams")
				return Reply (0, "teams", ToArray (Teams.Select (Describe)));

			var team = FindTeam (Text (request, "teamId"));
			if (team == null)
				return Refuse (1200, "You are not a member of the team you asked for.");

			if (Lists.TryGetValue (action, out string kind))
				return List (team, kind, platform, null);

			switch (action) {
			case "listAllDevelopmentCerts":
				return List (team, "certificates", platform, "Development");
			case "downloadDistributionCerts":
			case "downloadInstallerCerts":
			case "downloadDirectDistributionCerts":
			case "downloadDirectInstallerCerts":
				return List (team, "certificates", platform, action.Substring (8, action.Length - 13));
			case "downloadProvisioningProfile":
				var profile = Find (team, "provisioningProfiles", "provisioningProfileId", Text (request, "provisioningProfileId"));
				if (profile == null)
					return Refuse (35, "There is no such provisioning profile.");

				return Reply (0, "provisioningProfile", WithProfile (team, profile));
			case "downloadTeamProvisioningProfile":
				return TeamProfile (team, Find (team, "appIds", "appIdId", Text (request, "appIdId")));
			case "addDevice":
				return Add (team, request, "devices", "deviceId", "device", "devicePlatform", platform, "name", "deviceNumber");
			case "addApplicationGroup":
				return Add (team, request, "applicationGroupList", "applicationGroup", "applicationGroup", "platform", platform, "name", "identifier");
			case "addOMC":
				return Add (team, request, "identifierList", "omcId", "omcId", "platform", platform, "name", "identifier");
			case "addAppId":
				return Add (team, request, "appIds", "appIdId", "appId", "appIdPlatform", platform, "name", "identifier");
			case "assignApplicationGroupsToAppId":
				return Link (team, request, "applicationGroups", "applicationGroupList", "applicationGroup");
			case "addOMCsForAppId":
				return Link (team, request, "omcIds", "identifierList", "omcId");
			case "updateAppId":
				return Update (Find (team, "appIds", "appIdId", Text (request, "appIdId")), request);
			default:
				return Refuse (9999, "Unknown action " + action + ".");
			}
		}

		/// <summary>
		/// A team as listTeams gives it, with the account's person and roles as currentTeamMember.
		/// </summary>
		PDictionary Describe (PDictionary team)
		{
			var member = new PDictionary ();
			var described = new PDictionary ();

			member.Add ("personId", ((PDictionary) Account["developer"])["personId"]);
			member.Add ("roles", team["roles"]);

			foreach (var key in new [] { "teamId", "name", "type", "status", "memberships" })
				described.Add (key, team[key]);
			described.Add ("currentTeamMember", member);

			return described;
		}

		/// <summary>
		/// The team's records of one kind for the URI's platform (every platform when the URI
		/// has none), and of one certificate kind when given; 4100 when there are none. A profile
		/// that is not active comes without its data.
		/// </summary>
		static PDictionary List (PDictionary team, string kind, string platform, string certificateKind)
		{
			var records = Records (team, kind).OfType<PDictionary> ()
				.Where (record => platform == null || (Text (record, "devicePlatform") ?? Text (record, "appIdPlatform") ?? Text (record, "proProPlatform") ?? Text (record, "platform")) == platform)
				.Where (record => certificateKind == null || Text (record, "kind") == certificateKind)
				.Select (record => kind == "provisioningProfiles" && Text (record, "status") == "Active" ? WithProfile (team, record) : record)
				.ToList ();

			if (records.Count == 0)
				return Refuse (4100, "There are no records of this kind.");

			return Reply (0, kind, ToArray (records));
		}

		/// <summary>
		/// A copy of the profile with encodedProfile: a profile plist built from its fields.
		/// </summary>
		static PDictionary WithProfile (PDictionary team, PDictionary profile)
		{
			var copy = (PDictionary) profile.Clone ();
			var content = new PDictionary ();

			content.Add ("Name", profile["name"]);
			content.Add ("UUID", profile["UUID"]);
			content.Add ("TeamIdentifier", ToArray (new [] { team["teamId"] }));
			content.Add ("Platform", ToArray (new [] { profile["proProPlatform"] }));
			copy.Add ("encodedProfile", new PData (Encoding.UTF8.GetBytes (content.ToXml ())));

			return copy;
		}

		/// <summary>
		/// The app's team profile, made on the first request for it.
		/// </summary>
		static PDictionary TeamProfile (PDictionary team, PDictionary app)
		{
			if (app == null)
				return Refuse (35, "There is no such App ID.");

			var profile = Find (team, "provisioningProfiles", "appIdId", Text (app, "appIdId"));
			if (profile == null) {
				profile = new PDictionary ();
				profile.Add ("provisioningProfileId", new PString (NewId ()));
				profile.Add ("name", new PString ("Team Provisioning Profile: " + Text (app, "identifier")));
				profile.Add ("UUID", new PString (Guid.NewGuid ().ToString ().ToUpperInvariant ()));
				profile.Add ("proProPlatform", app["appIdPlatform"]);
				profile.Add ("status", new PString ("Active"));
				profile.Add ("appIdId", app["appIdId"]);
				Records (team, "provisioningProfiles").Add (profile);
			}

			return Reply (0, "teamProvisioningProfile", WithProfile (team, profile));
		}

		/// <summary>
		/// Stores a new record with a new id under idKey, the request's fields and the platform,
		/// and answers it under replyKey; an empty field is refused.
		/// </summary>
		static PDictionary Add (PDictionary team, PDictionary request, string kind, string idKey, string replyKey, string platformKey, string platform, params string[] fields)
		{
			var record = new PDictionary ();

			record.Add (idKey, new PString (NewId ()));
			foreach (var field in fields) {
				if (string.IsNullOrEmpty (Text (request, field)))
					return Refuse (3000, "The " + field + " must not be empty.");

				record.Add (field, new PString (Text (request, field)));
			}
			record.Add (platformKey, new PString (platform));
			if (kind == "appIds")
				record.Add ("features", new PDictionary ());

			Records (team, kind).Add (record);

			return Reply (0, replyKey, record);
		}

		/// <summary>
		/// Records on the app, under field, the comma-separated ids of the team's records of one
		/// kind; an unknown app or id is refused.
		/// </summary>
		static PDictionary Link (PDictionary team, PDictionary request, string field, string kind, string idKey)
		{
			var app = Find (team, "appIds", "appIdId", Text (request, "appIdId"));
			var ids = new PArray ();

			if (app == null)
				return Refuse (35, "There is no such App ID.");

			foreach (var id in (Text (request, field) ?? "").Split (',', StringSplitOptions.RemoveEmptyEntries)) {
				if (Find (team, kind, idKey, id) == null)
					return Refuse (35, "There is no such identifier: " + id + ".");

				ids.Add (new PString (id));
			}

			app[field] = ids;

			return Reply (0);
		}

		/// <summary>
		/// Sets each feature that the request names on the app and answers the app, or 9310 when
		/// every feature already holds the value asked for.
		/// </summary>
		static PDictionary Update (PDictionary app, PDictionary request)
		{
			if (app == null)
				return Refuse (35, "There is no such App ID.");

			var features = (PDictionary) app["features"];
			var changed = false;

			foreach (var item in request.Where (x => !RequestKeys.Contains (x.Key)).ToList ()) {
				if (features.TryGetValue (item.Key, out PObject current) && current.ToXml () == item.Value.ToXml ())
					continue;

				features[item.Key] = item.Value;
				changed = true;
			}

			return changed ? Reply (0, "appId", app) : Refuse (9310, "There is nothing to update.");
		}

		public void Dispose ()
		{
			listener.Close ();
		}
	}
}

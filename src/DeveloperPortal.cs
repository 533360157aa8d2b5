/*
 * The local store of developer portal records, kept in memory for the life of the process, and
 * the records themselves. Each record's TryParse finds the stored record of its kind with the same
 * portal key, refreshes it from the reply and returns that same object, or stores a new one; so a
 * record read again keeps its PrimaryKey, and the Sync steps can delete what the server no longer
 * returns.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Xamarin.MacDev {
	public static class DeveloperPortal {
		static readonly List<DeveloperPortalRecord> records = new List<DeveloperPortalRecord> ();
		static int lastPrimaryKey;

		/// <summary>
		/// Returns the stored record of this kind that matches, or stores the created one under the
		/// next primary key.
		/// </summary>
		internal static T Find<T> (Func<T, bool> match, Func<T> create) where T : DeveloperPortalRecord
		{
			var record = records.OfType<T> ().FirstOrDefault (match);

			if (record == null) {
				record = create ();
				record.PrimaryKey = ++lastPrimaryKey;
				records.Add (record);
			}

			return record;
		}

		public static IEnumerable<AppleTeamRole> GetRoles (AppleDeveloper developer)
		{
			return records.OfType<AppleTeamRole> ().Where (x => x.PersonId == developer.PersonId);
		}

		public static IEnumerable<AppleTeam> GetTeams (IEnumerable<AppleTeamRole> roles)
		{
			return roles.Select (x => x.Team).Distinct ();
		}

		static IEnumerable<T> Get<T> (AppleTeam team) where T : AppleTeamRecord
		{
			return records.OfType<T> ().Where (x => x.Team == team);
		}

		public static IEnumerable<AppleDevice> GetDevices (AppleTeam team) => Get<AppleDevice> (team);
		public static IEnumerable<AppleApp> GetAppIds (AppleTeam team) => Get<AppleApp> (team);
		public static IEnumerable<AppleAppGroup> GetApplicationGroups (AppleTeam team) => Get<AppleAppGroup> (team);
		public static IEnumerable<AppleMerchant> GetMerchants (AppleTeam team) => Get<AppleMerchant> (team);
		public static IEnumerable<AppleShoebox> GetShoeboxes (AppleTeam team) => Get<AppleShoebox> (team);
		public static IEnumerable<AppleCertificate> GetCertificates (AppleTeam team) => Get<AppleCertificate> (team);
		public static IEnumerable<AppleProvisioningProfile> GetProvisioningProfiles (AppleTeam team) => Get<AppleProvisioningProfile> (team);

		public static void Delete (DeveloperPortalRecord record)
		{
			records.Remove (record);
		}
	}

	/// <summary>
	/// A record kept by DeveloperPortal; its PrimaryKey is given once, when it is first stored.
	/// </summary>
	public abstract class DeveloperPortalRecord {
		public int PrimaryKey { get; internal set; }

		protected static string GetString (PDictionary dict, string key)
		{
			return dict.TryGetValue (key, out PString value) ? value.Value : null;
		}
	}

	public class AppleDeveloper : DeveloperPortalRecord {
		public string Id { get; private set; }
		public string PersonId { get; private set; }
		public string FirstName { get; private set; }
		public string LastName { get; private set; }
		public string Email { get; private set; }
		public string UserName { get; private set; }

		/// <summary>
		/// Keyed by developerId; userName is the Apple ID that signed in.
		/// </summary>
		public static bool TryParse (PDictionary dict, string userName, out AppleDeveloper developer)
		{
			var id = GetString (dict, "developerId");

			developer = id == null ? null : DeveloperPortal.Find (x => x.Id == id, () => new AppleDeveloper { Id = id });
			if (developer == null)
				return false;

			developer.PersonId = GetString (dict, "personId");
			developer.FirstName = GetString (dict, "firstName");
			developer.LastName = GetString (dict, "lastName");
			developer.Email = GetString (dict, "email");
			developer.UserName = userName;

			return true;
		}
	}

	public class AppleTeamMembership {
		public string Platform { get; set; }
		public string Status { get; set; }
	}

	/// <summary>
	/// One role of one person in a team, keyed by team, personId and role name.
	/// </summary>
	public class AppleTeamRole : DeveloperPortalRecord {
		public AppleTeam Team { get; private set; }
		public string PersonId { get; private set; }
		public string Role { get; private set; }

		internal static AppleTeamRole Find (AppleTeam team, string personId, string role)
		{
			return DeveloperPortal.Find (x => x.Team == team && x.PersonId == personId && x.Role == role, () => new AppleTeamRole { Team = team, PersonId = personId, Role = role });
		}
	}

	public class AppleTeam : DeveloperPortalRecord {
		public string Id { get; private set; }
		public string Name { get; private set; }
		public string Type { get; private set; }
		public string Status { get; private set; }
		public List<AppleTeamMembership> Memberships { get; } = new List<AppleTeamMembership> ();

		/// <summary>
		/// The signed-in person's roles in this team, from currentTeamMember.
		/// </summary>
		public List<AppleTeamRole> Roles { get; } = new List<AppleTeamRole> ();

		/// <summary>
		/// Keyed by teamId; memberships and roles are replaced by those in the reply.
		/// </summary>
		public static bool TryParse (PDictionary dict, out AppleTeam team)
		{
			var id = GetString (dict, "teamId");

			team = id == null ? null : DeveloperPortal.Find (x => x.Id == id, () => new AppleTeam { Id = id });
			if (team == null)
				return false;

			team.Name = GetString (dict, "name");
			team.Type = GetString (dict, "type");
			team.Status = GetString (dict, "status");

			team.Memberships.Clear ();
			if (dict.TryGetValue ("memberships", out PArray memberships)) {
				foreach (var membership in memberships.OfType<PDictionary> ())
					team.Memberships.Add (new AppleTeamMembership { Platform = GetString (membership, "platform"), Status = GetString (membership, "status") });
			}

			team.Roles.Clear ();
			if (dict.TryGetValue ("currentTeamMember", out PDictionary member) && member.TryGetValue ("roles", out PArray roles)) {
				var personId = GetString (member, "personId");

				foreach (var role in roles.OfType<PString> ())
					team.Roles.Add (AppleTeamRole.Find (team, personId, role.Value));
			}

			return true;
		}
	}

	/// <summary>
	/// A record of one team, keyed by that team and its portal Id.
	/// </summary>
	public abstract class AppleTeamRecord : DeveloperPortalRecord {
		public AppleTeam Team { get; set; }
		public string Id { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Finds or stores the team's record whose Id is the value under idKey, and refreshes its
		/// name. False when the dictionary has no such value.
		/// </summary>
		protected static bool TryParse<T> (PDictionary dict, AppleTeam team, string idKey, out T record) where T : AppleTeamRecord, new ()
		{
			var id = GetString (dict, idKey);

			record = id == null ? null : DeveloperPortal.Find (x => x.Team == team && x.Id == id, () => new T { Team = team, Id = id });
			if (record == null)
				return false;

			record.Name = GetString (dict, "name");

			return true;
		}
	}

	public class AppleDevice : AppleTeamRecord {
		public string SerialNumber { get; private set; }
		public string Platform { get; private set; }

		public static bool TryParse (PDictionary dict, AppleTeam team, out AppleDevice device)
		{
			if (!TryParse (dict, team, "deviceId", out device))
				return false;

			device.SerialNumber = GetString (dict, "deviceNumber");
			device.Platform = GetString (dict, "devicePlatform");

			return true;
		}
	}

	/// <summary>
	/// An app ID. A caller creates one with its Team, Name, Identifier and Platform to have
	/// UpdateAppIdAsync add it to the portal.
	/// </summary>
	public class AppleApp : AppleTeamRecord {
		public string Identifier { get; set; }
		public string Platform { get; set; }
		public PDictionary Features { get; private set; } = new PDictionary ();

		/// <summary>
		/// The PrimaryKey of the app's team.
		/// </summary>
		public int ZTeam => Team.PrimaryKey;

		public static bool TryParse (PDictionary dict, AppleTeam team, out AppleApp app)
		{
			if (!TryParse (dict, team, "appIdId", out app))
				return false;

			app.Identifier = GetString (dict, "identifier");
			app.Platform = GetString (dict, "appIdPlatform");
			app.Features = dict.TryGetValue ("features", out PDictionary features) ? features : new PDictionary ();

			return true;
		}
	}

	public class AppleAppGroup : AppleTeamRecord {
		public string Identifier { get; private set; }

		public static bool TryParse (PDictionary dict, AppleTeam team, out AppleAppGroup group)
		{
			if (!TryParse (dict, team, "applicationGroup", out group))
				return false;

			group.Identifier = GetString (dict, "identifier");

			return true;
		}
	}

	public class AppleMerchant : AppleTeamRecord {
		public string Identifier { get; private set; }

		public static bool TryParse (PDictionary dict, AppleTeam team, out AppleMerchant merchant)
		{
			if (!TryParse (dict, team, "omcId", out merchant))
				return false;

			merchant.Identifier = GetString (dict, "identifier");

			return true;
		}
	}

	/// <summary>
	/// A pass type ID.
	/// </summary>
	public class AppleShoebox : AppleTeamRecord {
		public string Identifier { get; private set; }

		public static bool TryParse (PDictionary dict, AppleTeam team, out AppleShoebox shoebox)
		{
			if (!TryParse (dict, team, "passTypeId", out shoebox))
				return false;

			shoebox.Identifier = GetString (dict, "identifier");

			return true;
		}
	}

	public class AppleCertificate : AppleTeamRecord {
		/// <summary>
		/// The DER certificate from certContent.
		/// </summary>
		public byte[] Content { get; private set; }

		public static bool TryParse (PDictionary dict, AppleTeam team, out AppleCertificate certificate)
		{
			if (!TryParse (dict, team, "certificateId", out certificate))
				return false;

			certificate.Content = dict.TryGetValue ("certContent", out PData content) ? content.Value : null;

			return true;
		}
	}

	public class AppleProvisioningProfile : AppleTeamRecord {
		public string Uuid { get; private set; }
		public string Platform { get; private set; }
		public string Status { get; private set; }

		/// <summary>
		/// The profile itself from encodedProfile; null when the reply left it out.
		/// </summary>
		public byte[] ProfileData { get; private set; }

		public static bool TryParse (PDictionary dict, AppleTeam team, out AppleProvisioningProfile profile)
		{
			if (!TryParse (dict, team, "provisioningProfileId", out profile))
				return false;

			profile.Uuid = GetString (dict, "UUID");
			profile.Platform = GetString (dict, "proProPlatform");
			profile.Status = GetString (dict, "status");
			profile.ProfileData = dict.TryGetValue ("encodedProfile", out PData data) ? data.Value : null;

			return true;
		}
	}
}

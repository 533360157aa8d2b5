using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Xamarin.MacDev;
using Xunit;

using static PortalStub.PortalServer;

namespace Xamarin.MacDev.Tests {
	/// <summary>
	/// One test for each job, through the stand-in.
	/// </summary>
	public class PortalJobTests : PortalTestBase {
		[Fact]
		public void ListApplicationGroups ()
		{
			var ctx = Run (AppleDeveloperServices.ListApplicationGroupsAsync);

			Assert.Equal (new [] { "COMPANY001", "INHOUSE002", "MEMBER0003" }, ctx.Teams.Select (x => x.Id));
			Assert.Equal (new [] { "group.com.example.shared" }, ctx.ApplicationGroups.Select (x => x.Identifier));
		}

		[Fact]
		public void ListMerchants ()
		{
			var ctx = Run (AppleDeveloperServices.ListMerchantsAsync);

			Assert.Equal (new [] { "merchant.com.example" }, ctx.Merchants.Select (x => x.Identifier));
		}

		[Fact]
		public void ListShoeboxIds ()
		{
			var ctx = Run (AppleDeveloperServices.ListShoeboxIdsAsync);

			Assert.Equal (new [] { "pass.com.example.ticket" }, ctx.Shoeboxes.Select (x => x.Identifier));
		}

		[Fact]
		public void DownloadAllTheThingsAlsoDownloadsProfilesListedWithoutData ()
		{
			var ctx = DownloadAll ();

			Assert.Equal ("1000001", ctx.Developer.PersonId);
			Assert.Equal (3, ctx.Teams.Count);
			Assert.Equal (new [] { "DV01", "DV02", "DV03", "DV11" }, ctx.Devices.Select (x => x.Id));
			Assert.Equal (new [] { "AP01", "AP02", "AP11" }, ctx.Apps.Select (x => x.Id));
			Assert.Equal (new [] { "GR01" }, ctx.ApplicationGroups.Select (x => x.Id));
			Assert.Equal (new [] { "MR01" }, ctx.Merchants.Select (x => x.Id));
			Assert.Equal (new [] { "PT01" }, ctx.Shoeboxes.Select (x => x.Id));
			Assert.Equal (8, ctx.Certificates.Count);
			Assert.All (ctx.Certificates, x => Assert.Equal ("CN=" + x.Name, new X509Certificate2 (x.Content).Subject));
			Assert.Equal (new [] { "CN=DeveloperIDCA", "CN=AppleWWDRCA" }, ctx.RootCertificates.Select (x => x.Subject).Distinct ());

			// Two listed profiles, the inactive one downloaded, and a team profile per app ID.
			Assert.Equal (5, ctx.ProvisioningProfiles.Count);
			Assert.All (ctx.ProvisioningProfiles, x => Assert.NotNull (x.ProfileData));
			Assert.Equal (3, ctx.ProvisioningProfiles.Count (x => x.Name.StartsWith ("Team Provisioning Profile: ")));
			Assert.Single (Requests ("downloadProvisioningProfile"));
			Assert.Contains ("3F2504E0-4F89-11D3-9A0C-0305E82C3302", System.Text.Encoding.UTF8.GetString (ctx.ProvisioningProfiles.Single (x => x.Id == "PP02").ProfileData));
		}

		[Fact]
		public void AddApplicationGroup ()
		{
			var team = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[0];
			var ctx = Run (x => AppleDeveloperServices.AddApplicationGroupAsync (x, team, "ios", "Shared Data", "group.com.example.data"));

			Assert.Equal ("group.com.example.data", ctx.AddedApplicationGroup.Identifier);
			Assert.Equal (ctx.AddedApplicationGroup.Id, Text (Held ("COMPANY001", "applicationGroupList").Last (), "applicationGroup"));
		}

		[Fact]
		public void AssignApplicationGroupsToAppId ()
		{
			var synced = DownloadAll ();
			var app = synced.Apps.Single (x => x.Id == "AP01");

			Run (x => AppleDeveloperServices.AssignApplicationGroupsToAppIdAsync (x, app, synced.ApplicationGroups));

			var held = Held ("COMPANY001", "appIds")[0];
			Assert.True (held.TryGetValue ("applicationGroups", out PArray groups));
			Assert.Equal (new [] { "GR01" }, groups.OfType<PString> ().Select (x => x.Value));
		}

		[Fact]
		public void AddDevice ()
		{
			var team = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[0];
			var ctx = Run (x => AppleDeveloperServices.AddDeviceAsync (x, team, "ios", "Test iPhone", "00008030-00000000000000AA"));

			Assert.Equal ("00008030-00000000000000AA", ctx.AddedDevice.SerialNumber);
			Assert.Equal ("ios", ctx.AddedDevice.Platform);
			Assert.Equal (ctx.AddedDevice.Id, Text (Held ("COMPANY001", "devices").Last (), "deviceId"));
		}

		[Fact]
		public void AddMerchant ()
		{
			var team = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[0];
			var ctx = Run (x => AppleDeveloperServices.AddMerchantAsync (x, team, "ios", "Shop", "merchant.com.example.shop"));

			Assert.Equal ("merchant.com.example.shop", ctx.AddedMerchant.Identifier);
			Assert.Equal (ctx.AddedMerchant.Id, Text (Held ("COMPANY001", "identifierList").Last (), "omcId"));
		}

		[Fact]
		public void AddMerchantsForAppId ()
		{
			var synced = DownloadAll ();
			var app = synced.Apps.Single (x => x.Id == "AP01");

			Run (x => AppleDeveloperServices.AddMerchantsForAppIdAsync (x, app, synced.Merchants));

			Assert.True (Held ("COMPANY001", "appIds")[0].TryGetValue ("omcIds", out PArray merchants));
			Assert.Equal (new [] { "MR01" }, merchants.OfType<PString> ().Select (x => x.Value));
		}

		[Fact]
		public void UpdateAppId ()
		{
			var app = DownloadAll ().Apps.Single (x => x.Id == "AP01");
			var profilesBefore = Requests ("downloadTeamProvisioningProfile").Count;
			var ctx = Run (x => AppleDeveloperServices.UpdateAppIdAsync (x, app, "push", new PBoolean (false)));

			Assert.True (ctx.UpdatedApp.Features.TryGetValue ("push", out PBoolean push));
			Assert.False (push.Value);
			Assert.False (((PBoolean) ((PDictionary) Held ("COMPANY001", "appIds")[0]["features"])["push"]).Value);
			Assert.Equal (profilesBefore + 1, Requests ("downloadTeamProvisioningProfile").Count);
		}
	}
}

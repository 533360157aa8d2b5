using System;
using System.Linq;

using Xamarin.MacDev;
using Xunit;

using static PortalStub.PortalServer;

namespace Xamarin.MacDev.Tests {
	/// <summary>
	/// The rules and error paths that the jobs rest on, through the stand-in.
	/// </summary>
	public class PortalRuleTests : PortalTestBase {
		static AppleDeveloperServicesException Refusal (Action job)
		{
			var error = Assert.Throws<AggregateException> (job).Flatten ().InnerException;

			return Assert.IsType<AppleDeveloperServicesException> (error);
		}

		[Fact]
		public void RefusalsEndInAnExceptionWithTheServersCode ()
		{
			var signIn = Refusal (() => AppleDeveloperServices.DownloadAllTheThingsAsync (new Context { Password = "wrong" }).Wait ());
			Assert.Equal (-20101, signIn.Code);
			Assert.Equal ("Your Apple ID or password was entered incorrectly.", signIn.Message);

			var team = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[0];
			var app = new AppleApp { Team = team, Id = "AP01", Platform = "ios" };
			var unknownGroup = new AppleAppGroup { Team = team, Id = "NOSUCHGROUP" };
			var assign = Refusal (() => AppleDeveloperServices.AssignApplicationGroupsToAppIdAsync (new Context (), app, new [] { unknownGroup }).Wait ());
			Assert.Equal (35, assign.Code);
		}

		[Fact]
		public void DecliningThePasswordCancelsTheJob ()
		{
			var task = AppleDeveloperServices.DownloadAllTheThingsAsync (new Context { Password = null });

			Assert.ThrowsAny<AggregateException> (() => task.Wait ());
			Assert.True (task.IsCanceled);
			Assert.Empty (Log.ToString ());
		}

		[Fact]
		public void BusyAnswersAreRetried ()
		{
			Portal.BusyAction = "clientDAW";
			Assert.Single (Run (AppleDeveloperServices.ListMerchantsAsync).Merchants);
			Portal.BusyAction = "listOMCs";
			Assert.Single (Run (AppleDeveloperServices.ListMerchantsAsync).Merchants);

			Assert.Equal (new [] { "8500", "0", "0" }, Requests ("clientDAW").Select (x => x.Split (' ').Last ()));
			Assert.Equal (new [] { "0", "4100", "4100", "8500", "0", "4100", "4100" }, Requests ("listOMCs").Select (x => x.Split (' ').Last ()));
		}

		[Fact]
		public void NoRecordsIsAnEmptyList ()
		{
			var inHouse = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[1];

			// Shoebox errors are not caught by the sync, so a 4100 taken as an error would fault the job.
			Assert.Empty (Run (AppleDeveloperServices.ListShoeboxIdsAsync, inHouse).Shoeboxes);
			Assert.EndsWith (" 4100", Requests ("listShoeboxIds").Last ());
		}

		[Fact]
		public void RecordsTheServerDropsAreDeletedAndTheOthersKeepTheirKeys ()
		{
			var first = DownloadAll ();
			var team = first.Teams[0];
			var kept = first.Devices.Single (x => x.Id == "DV01");
			var keptKey = kept.PrimaryKey;
			var devices = new PArray ();

			foreach (var device in Held ("COMPANY001", "devices").Where (x => Text (x, "deviceId") != "DV02"))
				devices.Add (device);
			Portal.FindTeam ("COMPANY001")["devices"] = devices;

			var second = DownloadAll ();
			Assert.Same (team, second.Teams[0]);
			Assert.Equal (new [] { "DV01", "DV03" }, DeveloperPortal.GetDevices (team).Select (x => x.Id).OrderBy (x => x));
			Assert.Equal (keptKey, second.Devices.Single (x => x.Id == "DV01").PrimaryKey);
		}

		[Fact]
		public void SpecificTeamLimitsTheSyncToThatTeam ()
		{
			var partner = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[2];
			var ctx = DownloadAll (partner);

			Assert.Equal (3, ctx.Teams.Count);
			Assert.Equal (new [] { "CE21" }, ctx.Certificates.Select (x => x.Id));
			Assert.All (Requests ("listAllDevelopmentCerts").Concat (Requests ("listDevices")), x => Assert.Contains ("MEMBER0003", x));
		}

		[Fact]
		public void TeamTypeAndRoleLimitWhatIsDownloaded ()
		{
			var ctx = DownloadAll ();

			// The In-House team: no mac pass, and no development or distribution certificates.
			Assert.DoesNotContain (ctx.Devices, x => x.Id == "DV12");
			Assert.DoesNotContain (ctx.Certificates, x => x.Team.Id == "INHOUSE002");
			Assert.DoesNotContain (Requests ("listDevices"), x => x.Contains ("INHOUSE002") && x.Contains ("mac"));

			// A TEAM_MEMBER gets development certificates only.
			Assert.Equal (new [] { "CE21" }, ctx.Certificates.Where (x => x.Team.Id == "MEMBER0003").Select (x => x.Id));
			Assert.DoesNotContain (Requests ("downloadDistributionCerts"), x => x.Contains ("MEMBER0003"));
		}

		[Fact]
		public void AddingWhatExistsReusesIt ()
		{
			var team = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[0];

			var device = Run (x => AppleDeveloperServices.AddDeviceAsync (x, team, "ios", "Another name", "00008030-001A2B3C4D5E6F01")).AddedDevice;
			var group = Run (x => AppleDeveloperServices.AddApplicationGroupAsync (x, team, "ios", "Another name", "group.com.example.shared")).AddedApplicationGroup;
			var merchant = Run (x => AppleDeveloperServices.AddMerchantAsync (x, team, "ios", "Another name", "merchant.com.example")).AddedMerchant;

			Assert.Equal (("DV01", "GR01", "MR01"), (device.Id, group.Id, merchant.Id));
			Assert.Empty (Requests ("addDevice").Concat (Requests ("addApplicationGroup")).Concat (Requests ("addOMC")));
			Assert.Equal (3, Held ("COMPANY001", "devices").Count);
		}

		[Fact]
		public void UpdateAppIdSendsNothingWhenTheFeatureHoldsTheValueAndKeepsTheAppOn9310 ()
		{
			var app = DownloadAll ().Apps.Single (x => x.Id == "AP01");

			Assert.Same (app, Run (x => AppleDeveloperServices.UpdateAppIdAsync (x, app, "push", new PBoolean (true))).UpdatedApp);
			Assert.Same (app, Run (x => AppleDeveloperServices.UpdateAppIdAsync (x, app, "dataProtection", new PString ("complete"))).UpdatedApp);
			Assert.Empty (Requests ("updateAppId"));

			// Numbers are always sent; the stand-in answers 9310 for the value it holds.
			Assert.Same (app, Run (x => AppleDeveloperServices.UpdateAppIdAsync (x, app, "cloudKitVersion", new PNumber (2))).UpdatedApp);
			Assert.EndsWith (" 9310", Requests ("updateAppId").Single ());
		}

		[Fact]
		public void UpdateAppIdAddsAnAppIdThePortalLacks ()
		{
			var team = Run (AppleDeveloperServices.ListShoeboxIdsAsync).Teams[0];
			var app = new AppleApp { Team = team, Name = "New App", Identifier = "com.example.new", Platform = "ios" };
			var ctx = Run (x => AppleDeveloperServices.UpdateAppIdAsync (x, app, "push", new PBoolean (true)));

			var held = Held ("COMPANY001", "appIds").Single (x => Text (x, "identifier") == "com.example.new");
			Assert.Equal (Text (held, "appIdId"), ctx.UpdatedApp.Id);
			Assert.True (((PBoolean) ((PDictionary) held["features"])["push"]).Value);
			Assert.Contains (Held ("COMPANY001", "provisioningProfiles"), x => Text (x, "appIdId") == ctx.UpdatedApp.Id);
		}
	}
}

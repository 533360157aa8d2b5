/*
 * The state of one run of AppleDeveloperServices: the session, the request in flight, and what the
 * run synced or added. The caller subclasses it to supply the password.
 */
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Xamarin.MacDev {
	public abstract class AppleDeveloperServicesContext {
		protected AppleDeveloperServicesContext (string userName)
		{
			UserName = userName;
		}

		/// <summary>
		/// The Apple ID to sign in with.
		/// </summary>
		public string UserName { get; }

		/// <summary>
		/// Cancelling it ends the run; it is also cancelled when TryGetPassword declines.
		/// </summary>
		public CancellationTokenSource CancelSource { get; } = new CancellationTokenSource ();
		public CancellationToken CancelToken => CancelSource.Token;

		/// <summary>
		/// Holds the myacinfo session cookie after sign-in.
		/// </summary>
		public CookieContainer Cookies { get; } = new CookieContainer ();

		/// <summary>
		/// The request being answered, or null between requests, so a caller can abort it.
		/// </summary>
		public HttpWebRequest CurrentWebRequest { get; set; }

		/// <summary>
		/// When set, the per-team steps run for this team alone.
		/// </summary>
		public AppleTeam SpecificTeam { get; set; }

		public AppleDeveloper Developer { get; set; }
		public List<AppleTeam> Teams { get; set; } = new List<AppleTeam> ();
		public List<AppleDevice> Devices { get; } = new List<AppleDevice> ();
		public List<AppleApp> Apps { get; } = new List<AppleApp> ();
		public List<AppleAppGroup> ApplicationGroups { get; } = new List<AppleAppGroup> ();
		public List<AppleMerchant> Merchants { get; } = new List<AppleMerchant> ();
		public List<AppleShoebox> Shoeboxes { get; } = new List<AppleShoebox> ();
		public List<AppleCertificate> Certificates { get; } = new List<AppleCertificate> ();
		public List<AppleProvisioningProfile> ProvisioningProfiles { get; } = new List<AppleProvisioningProfile> ();
		public List<X509Certificate2> RootCertificates { get; } = new List<X509Certificate2> ();

		public AppleAppGroup AddedApplicationGroup { get; set; }
		public AppleDevice AddedDevice { get; set; }
		public AppleMerchant AddedMerchant { get; set; }
		public AppleApp UpdatedApp { get; set; }

		/// <summary>
		/// Gives the password for UserName; retry is true when it is asked for again. Returning
		/// false cancels the run.
		/// </summary>
		public abstract bool TryGetPassword (bool retry, out string password);
	}
}

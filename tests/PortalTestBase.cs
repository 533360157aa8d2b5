using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;

using PortalStub;
using Xamarin.MacDev;
using Xunit;

// The redirect to the stand-in is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Xamarin.MacDev.Tests {
	/// <summary>
	/// Starts the portal stand-in with fresh state on a free loopback port for each test and points
	/// the redirect at it.
	/// </summary>
	public abstract class PortalTestBase : IDisposable {
		protected readonly StringWriter Log = new StringWriter ();
		protected readonly PortalServer Portal;

		protected PortalTestBase ()
		{
			var probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			var port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();

			Portal = new PortalServer (port, Log);
			PortalRedirect.Register (new Uri ("http://127.0.0.1:" + port + "/"));
		}

		public void Dispose ()
		{
			Portal.Dispose ();
		}

		protected class Context : AppleDeveloperServicesContext {
			public string Password = "correct horse";

			public Context () : base ("ada@example.com")
			{
			}

			public override bool TryGetPassword (bool retry, out string password)
			{
				password = Password;
				return password != null;
			}
		}

		protected static Context Run (Func<Context, Task> job, AppleTeam specificTeam = null)
		{
			var ctx = new Context { SpecificTeam = specificTeam };

			job (ctx).Wait ();
			return ctx;
		}

		protected static Context DownloadAll (AppleTeam specificTeam = null)
		{
			return Run (AppleDeveloperServices.DownloadAllTheThingsAsync, specificTeam);
		}

		/// <summary>
		/// The stand-in's records of one kind in one team.
		/// </summary>
		protected List<PDictionary> Held (string teamId, string kind)
		{
			return PortalServer.Records (Portal.FindTeam (teamId), kind).OfType<PDictionary> ().ToList ();
		}

		/// <summary>
		/// The stand-in's log lines for one action.
		/// </summary>
		protected List<string> Requests (string action)
		{
			return Log.ToString ().Split ('\n').Where (line => line.Contains (" " + action + " ")).ToList ();
		}
	}
}

/*
 * Example: signs in with the Apple ID given, downloads everything the account holds and prints it.
 * Usage: Example APPLE_ID [--portal http://127.0.0.1:PORT/]; the password is read from standard
 * input. With --portal, Apple's hosts are sent to the portal stand-in at that address.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using PortalStub;
using Xamarin.MacDev;

namespace Example {
	class ConsoleContext : AppleDeveloperServicesContext {
		public ConsoleContext (string userName) : base (userName)
		{
		}

		/// <summary>
		/// The retry flag is ignored, so the same prompt is shown every time. Returning false at
		/// the end of input (ReadLine gives null) cancels the run.
		/// </summary>
		public override bool TryGetPassword (bool retry, out string password)
		{
			// The prompt goes to standard error so that standard output holds only the results.
			Console.Error.Write ("Password for {0}: ", UserName);
			password = Console.ReadLine ();

			return password != null;
		}
	}

	static class Program {
		static int Main (string[] args)
		{
			if (args.Length == 0) {
				Console.Error.WriteLine ("usage: Example APPLE_ID [--portal http://127.0.0.1:PORT/]");
				return 2;
			}

			if (args.Length > 2 && args[1] == "--portal")
				PortalRedirect.Register (new Uri (args[2]));

			var ctx = new ConsoleContext (args[0]);

			try {
				// Wait blocks until the download finishes. Any failure arrives wrapped in an
				// AggregateException.
				AppleDeveloperServices.DownloadAllTheThingsAsync (ctx).Wait ();
			} catch (AggregateException ex) {
				// Flatten unwraps nested aggregates, so the error printed is the first underlying
				// exception.
				var error = ex.Flatten ().InnerException;

				if (error is AppleDeveloperServicesException refusal)
					Console.WriteLine ("{0} (code {1})", refusal.Message, refusal.Code);
				else
					Console.WriteLine (error.Message);

				return 1;
			}

			Console.WriteLine ("Developer: {0} {1} <{2}>", ctx.Developer.FirstName, ctx.Developer.LastName, ctx.Developer.Email);
			foreach (var team in ctx.Teams)
				Console.WriteLine ("Team: {0} ({1}, {2})", team.Name, team.Id, team.Type);

			Print ("Devices", ctx.Devices.Select (x => x.Name));
			Print ("App IDs", ctx.Apps.Select (x => x.Name));
			Print ("Application groups", ctx.ApplicationGroups.Select (x => x.Name));
			Print ("Merchants", ctx.Merchants.Select (x => x.Name));
			Print ("Pass types", ctx.Shoeboxes.Select (x => x.Name));
			Print ("Certificates", ctx.Certificates.Select (x => x.Name));
			// Distinct prints each repeated subject once.
			Print ("Root certificates", ctx.RootCertificates.Select (x => x.Subject).Distinct ());
			Print ("Provisioning profiles", ctx.ProvisioningProfiles.Select (x => x.Name));

			return 0;
		}

		static void Print (string title, IEnumerable<string> names)
		{
			// An empty sequence prints the title followed by nothing.
			Console.WriteLine ("{0}: {1}", title, string.Join (", ", names));
		}
	}
}

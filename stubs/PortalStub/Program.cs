/*
 * STAND-IN start: serves Apple's sign-in service, developer portal and root CAs from the seed
 * portal.plist on the loopback port given, until stopped. Usage: PortalStub PORT [--busy ACTION]
 */
using System;
using System.Threading;

namespace PortalStub {
	static class Program {
		static void Main (string[] args)
		{
			var server = new PortalServer (int.Parse (args[0]), Console.Out);

			if (args.Length > 2 && args[1] == "--busy")
				server.BusyAction = args[2];

			Console.WriteLine ("Portal stand-in on http://127.0.0.1:{0}/; Ctrl+C stops it.", args[0]);
			Thread.Sleep (Timeout.Infinite);
		}
	}
}

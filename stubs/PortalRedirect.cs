/*
 * STAND-IN helper, for tests and the example only: sends the library's requests for Apple's three
 * hosts to the portal stand-in (stubs/PortalStub). Each request is made for the same URI over http
 * with the stand-in as proxy, so the .apple.com cookie still travels and the library is unchanged.
 */
using System;
using System.Net;

namespace PortalStub {
	public static class PortalRedirect {
		static readonly string[] Prefixes = { "https://idmsa.apple.com/", "https://developerservices2.apple.com/", "https://developer.apple.com/" };
		static Uri proxy;

		/// <summary>
		/// Points the three hosts at the stand-in at address. A prefix registers once per process,
		/// so a later call only changes the address.
		/// </summary>
		public static void Register (Uri address)
		{
			proxy = address;

			foreach (var prefix in Prefixes)
				WebRequest.RegisterPrefix (prefix, new Creator ());
		}

		class Creator : IWebRequestCreate {
			public WebRequest Create (Uri uri)
			{
				var request = WebRequest.CreateHttp (new UriBuilder (uri) { Scheme = "http", Port = -1 }.Uri);

				request.Proxy = new WebProxy (proxy);
				return request;
			}
		}
	}
}

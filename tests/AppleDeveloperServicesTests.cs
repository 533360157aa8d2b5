using Xamarin.MacDev;
using Xunit;

namespace Xamarin.MacDev.Tests {
	public class AppleDeveloperServicesTests {
		[Fact]
		public void GetWebUriForUserEscapesTheAppleId ()
		{
			var uri = AppleDeveloperServices.GetWebUriForUser ("ada lovelace@example.com");

			Assert.Equal ("https://ada%20lovelace%40example.com@idmsa.apple.com/?auth=form", uri.AbsoluteUri);
			Assert.Equal ("idmsa.apple.com", uri.Host);
		}
	}
}

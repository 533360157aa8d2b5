using System;

namespace Xamarin.MacDev {
	/// <summary>
	/// A refusal from Apple's services: the server's message and its result code.
	/// </summary>
	public class AppleDeveloperServicesException : Exception {
		public AppleDeveloperServicesException (string message, int code) : base (message)
		{
			Code = code;
		}

		public int Code { get; }
	}
}

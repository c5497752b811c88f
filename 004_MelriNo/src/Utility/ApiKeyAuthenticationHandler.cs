/*
 * Authenticates a request when the header named in the options equals the configured token
 * exactly. On a match it returns a principal holding one authenticated identity; otherwise it
 * fails.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;

namespace MelriNo.Utility;

public class ApiKeyAuthenticationHandler : AuthenticationHandler<ApiKeyOptions>
{
	public ApiKeyAuthenticationHandler(
			IOptionsMonitor<ApiKeyOptions> options,
			ILoggerFactory logger,
			UrlEncoder encoder,
			ISystemClock clock)
			: base(options, logger, encoder, clock)
	{
	}

	public static string AuthenticationScheme = "ApiKey";

	protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		await Task.CompletedTask;

		var headerValue = (string)Request.Headers[Options.HeaderName];
		// A missing or empty header is rejected before the comparison, so an empty configured
		// token can never match.
		if (!string.IsNullOrEmpty(headerValue) && headerValue == Options.TokenValue)
		{
			var principal = new ClaimsPrincipal();
			principal.AddIdentity(new ClaimsIdentity("crap"));

			var ticket = new AuthenticationTicket(principal, AuthenticationScheme);
			return AuthenticateResult.Success(ticket);
		}

		return AuthenticateResult.Fail("Invalid ApiKey or missing header.");
	}
}

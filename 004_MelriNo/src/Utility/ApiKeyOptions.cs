/*
 * Carries the header name and token value that the API-key handler compares.
 */
using Microsoft.AspNetCore.Authentication;

namespace MelriNo.Utility;

public class ApiKeyOptions : AuthenticationSchemeOptions
{
	public string HeaderName { get; set; }
	public string TokenValue { get; set; }
}

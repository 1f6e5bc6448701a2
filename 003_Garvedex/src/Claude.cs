using System.Net.Http;

namespace Garvedex;

// Talks to the fast model named in the catalog compiled into the app.
public static class Claude
{
	/// <summary>
	/// The catalog is read on first use of the class. A missing resource or property throws there,
	/// and the class then can't be used for the rest of the process.
	/// </summary>
	static readonly (string Model, string Version, string Base) Api = ReadCatalog();
	static readonly string Model = Api.Model, Version = Api.Version, Base = Api.Base;
	// One client for the app's lifetime, so its connections are reused.
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	// The model, API version and address from the catalog compiled into the app.
	static (string Model, string Version, string Base) ReadCatalog()
	{
		using var stream = typeof(Claude).Assembly.GetManifestResourceStream("ai-catalog.json") ?? throw new InvalidOperationException("No model catalog");
		using var doc = System.Text.Json.JsonDocument.Parse(stream);
		var a = doc.RootElement.GetProperty("providers").GetProperty("anthropic");
		return (a.GetProperty("tiers").GetProperty("fast").GetString()!, a.GetProperty("apiVersion").GetString()!, a.GetProperty("baseURL").GetString()!);
	}

	// A key goes into a request header, so only printable characters without spaces.
	static bool CanBeSent(string key) => key.Length > 0 && key.All(c => c > 32 && c < 127);
}

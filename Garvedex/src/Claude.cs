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

	/// <summary>
	/// A file name for the capture from the JPEG and the request, with the saved key. No key, or
	/// no answer, gives no name; a refused key and a spent balance or limit come back as the
	/// problem, so the user can be told.
	/// </summary>
	public static async Task<(string? name, ClaudeProblem problem)> NameCapture(byte[] jpeg, string request)
	{
		if (KeyStore.Read() is not { } key || !CanBeSent(key)) return (null, ClaudeProblem.None);
		object[] content =
		[
			new { type = "image", source = new { type = "base64", media_type = "image/jpeg", data = Convert.ToBase64String(jpeg) } },
			new { type = "text", text = request },
		];
		var (status, body) = await Send(key, content, 60);
		if (Problem(status, body) is var problem && problem != ClaudeProblem.None) return (null, problem);
		if (status != 200 || body is null) return (null, ClaudeProblem.None);
		try
		{
			using var doc = System.Text.Json.JsonDocument.Parse(body);
			var text = string.Concat(doc.RootElement.GetProperty("content").EnumerateArray()
				.Where(b => b.TryGetProperty("type", out var t) && t.GetString() == "text")
				.Select(b => b.GetProperty("text").GetString()));
			return (text.Length > 0 ? text : null, ClaudeProblem.None);
		}
		catch (Exception e) when (e is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
		{
			Log.Error("Claude answered in an unexpected form", e);
			return (null, ClaudeProblem.None);
		}
	}

	/// <summary>Null when the key works; otherwise what to tell the user.</summary>
	public static async Task<string?> Check(string key)
	{
		if (!CanBeSent(key)) return L.T("This is not a key: it has spaces or other characters a key has not",
			"Это не ключ: в нём пробелы или символы, которых в ключе не бывает");
		var (status, body) = await Send(key, [new { type = "text", text = "Hi" }], 1);
		return Problem(status, body) switch
		{
			ClaudeProblem.KeyRejected => L.T("Anthropic did not accept this key", "Anthropic не принял этот ключ"),
			ClaudeProblem.Limit => L.T("The key works, but its credit is spent or a limit is reached",
				"Ключ рабочий, но кончился баланс или достигнут лимит"),
			_ when status == 200 => null,
			_ when status == 0 => L.T("Anthropic could not be reached", "Не удалось связаться с Anthropic"),
			_ => L.T("Anthropic answered with an error ", "Anthropic ответил ошибкой ") + status,
		};
	}

	/// <summary>One Messages API call; status 0 when no answer came.</summary>
	static async Task<(int Status, string? Body)> Send(string key, object[] content, int maxTokens)
	{
		var payload = new { model = Model, max_tokens = maxTokens, messages = new[] { new { role = "user", content } } };
		using var request = new HttpRequestMessage(HttpMethod.Post, Base.TrimEnd('/') + "/v1/messages")
		{
			Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json"),
		};
		request.Headers.Add("x-api-key", key);
		request.Headers.Add("anthropic-version", Version);
		try
		{
			using var response = await Http.SendAsync(request);
			return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
		{
			Log.Error("Claude could not be reached", e);
			return (0, null);
		}
	}

	/// <summary>A refused key (401, 403), or a spent balance or a limit (429, or a 400 about the
	/// credit balance); anything else is no problem to report.</summary>
	static ClaudeProblem Problem(int status, string? body) => status switch
	{
		401 or 403 => ClaudeProblem.KeyRejected,
		429 => ClaudeProblem.Limit,
		400 when body?.Contains("credit balance", StringComparison.OrdinalIgnoreCase) == true => ClaudeProblem.Limit,
		_ => ClaudeProblem.None,
	};
}

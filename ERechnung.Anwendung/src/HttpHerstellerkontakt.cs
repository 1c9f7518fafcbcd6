/*
 * Sends licence orders and support tickets as JSON POST requests to the vendor server and turns
 * every failure into an InvalidOperationException whose message can be shown to the user.
 * BestellenAsync and RueckmeldenAsync validate the request through Herstelleranfragen.Pruefen
 * first and only then pass it to SendenAsync. SendenAsync serialises the request, posts it over
 * the one shared HttpClient and deserialises the typed reply.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

using ERechnung.Core.Lizenzierung;


namespace ERechnung.Anwendung;


/// <summary>
/// <see cref="IHerstellerkontakt"/> über HTTP: <c>POST /api/v1/ticket</c> und
/// <c>POST /api/v1/bestellung</c> am konfigurierten Hersteller.
/// </summary>
public sealed class HttpHerstellerkontakt : IHerstellerkontakt, IDisposable
{
	/// <summary>Die Technikadresse des Herstellers.</summary>
	public const string Technikadresse = "technik@hersteller.example";

	/// <summary>Die genutzte (vernichtbare) HTTP-Verbindung.</summary>
	private readonly HttpClient _http;


	/// <summary>Initialisiert eine neue Instanz der <see cref="HttpHerstellerkontakt"/>-Klasse.</summary>
	public HttpHerstellerkontakt(Uri adresse, HttpMessageHandler? handler = null)
	{
		// The client disposes the handler only when it created that handler itself, so a handler
		// passed in stays owned by the caller. The User-Agent carries the assembly version in
		// three parts, or "0" when no version is available.
		_http = new HttpClient(handler ?? new HttpClientHandler(), handler == null)
		{
			BaseAddress = adresse,
			Timeout = TimeSpan.FromSeconds(30),
			DefaultRequestHeaders =
			{
				UserAgent = { new ProductInfoHeaderValue("SOLVAREN-Kontor",
					typeof(HttpHerstellerkontakt).Assembly.GetName().Version?.ToString(3) ?? "0"), },
			},
		};
	}


	/// <summary>Die festgelegte Verbindung zum Hersteller.</summary>
	public static IHerstellerkontakt Standard { get; set; } =
		new HttpHerstellerkontakt(Onlinelizenz.Adresse);


	/// <inheritdoc />
	public Task<Bestellantwort> BestellenAsync(Bestellanfrage bestellung, CancellationToken ct = default)
	{
		// Validation runs before any network traffic; a non-null text is the reason the order is
		// refused.
		string? pruefung = Herstelleranfragen.Pruefen(bestellung);
		if (pruefung != null)
		{
			throw new InvalidOperationException(pruefung);
		}

		return SendenAsync<Bestellantwort>("api/v1/bestellung", bestellung, ct);
	}


	/// <inheritdoc />
	public Task<Ticketantwort> RueckmeldenAsync(Ticketanfrage ticket, CancellationToken ct = default)
	{
		string? pruefung = Herstelleranfragen.Pruefen(ticket);
		if (pruefung != null)
		{
			throw new InvalidOperationException(pruefung);
		}

		return SendenAsync<Ticketantwort>("api/v1/ticket", ticket, ct);
	}


	/// <summary>Sendet <paramref name="anfrage"/> an den Hersteller-Endpunkt <paramref name="pfad"/> und
	/// liest die Antwort des jeweiligen Typs.</summary>
	private async Task<T> SendenAsync<T>(string pfad, object anfrage, CancellationToken ct)
	{
		HttpResponseMessage antwort;
		try
		{
			antwort = await _http.PostAsync(pfad,
				new StringContent(JsonSerializer.Serialize(anfrage, Herstelleranfragen.Json), Encoding.UTF8,
					"application/json"), ct);
		}
		catch (Exception ausnahme) when ((ausnahme is HttpRequestException or TaskCanceledException)
			&& !ct.IsCancellationRequested)
		{
			// This is reached only when the caller has not cancelled, so a TaskCanceledException
			// here comes from the 30-second timeout, while a real cancellation passes through
			// unchanged.
			throw new InvalidOperationException("Der Server von SOLVAREN Systems ist nicht erreichbar. Bitte prüfen Sie "
				+ "die Internetverbindung und versuchen Sie es später noch einmal – oder schreiben Sie an "
				+ Technikadresse + ".", ausnahme);
		}

		using (antwort)
		{
			// Der Antworttext.
			string text = await antwort.Content.ReadAsStringAsync(ct);
			// Rate limiting is checked before the general failure branch so that it gets its own
			// message.
			if (antwort.StatusCode == HttpStatusCode.TooManyRequests)
			{
				throw new InvalidOperationException("Zu viele Anfragen in kurzer Zeit. Bitte versuchen Sie es in "
					+ "einer Stunde noch einmal.");
			}

			if (!antwort.IsSuccessStatusCode)
			{
				// A 400 reply with a body of 1 to 499 characters is shown as the server's own
				// text, trimmed; any other failure, such as a 503, gives the generic message
				// containing "(503)".
				throw new InvalidOperationException(antwort.StatusCode == HttpStatusCode.BadRequest
						&& text.Length > 0 && text.Length < 500
					? text.Trim()
					: $"Der Server hat die Anfrage nicht angenommen ({(int)antwort.StatusCode}). Bitte schreiben Sie an "
						+ Technikadresse + ".");
			}

			// A body that deserialises to null, such as the literal null, is reported as an error
			// as well.
			return JsonSerializer.Deserialize<T>(text, Herstelleranfragen.Json)
				?? throw new InvalidOperationException("Leere Antwort des Servers.");
		}
	}


	/// <inheritdoc />
	public void Dispose()
	{
		_http.Dispose();
	}
}

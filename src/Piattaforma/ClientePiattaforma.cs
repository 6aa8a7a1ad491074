/*
 * Wraps the platform's HTTP handlers in typed async methods. Each public method builds a query
 * string or JSON body and passes it to the private Invia, which attaches the token when asked,
 * sends the request, and turns the reply into a record or an ErrorePiattaforma. The Token property
 * is the shared state: AccediAsync sets it from the login reply, EsciAsync clears it, and every
 * call with conToken true needs it set first. The profile, flight, state, telex, report and logout
 * calls therefore have to come after a login or a constructor token. Some methods turn specific
 * error codes back into ordinary results instead of throwing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalleNor.Piattaforma
{
    /// <summary>
    /// Parla il protocollo della piattaforma: HTTPS, JSON, un sito per client.
    /// Token VALREFEN in X-VALREFEN-Token.
    /// </summary>
    public sealed class ClientePiattaforma : IDisposable
    {
        public static readonly Uri SitoProduzione = new("https://www.garbeza.example/");
        public static readonly Uri SitoProva = new("https://www.test-garbeza.example/");
        public const string IntestazioneToken = "X-VALREFEN-Token";

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly HttpClient http;

        public string? Token { get; set; }

        public ClientePiattaforma(Uri sito, string? token = null,
            HttpMessageHandler? gestore = null)
        {
            http = gestore == null ? new HttpClient() : new HttpClient(gestore);
            // Relative paths such as "Volo.ashx" resolve against this base, and the trailing slash
            // keeps "Valrefen" in the path, giving site root + Handlers/Valrefen/Volo.ashx.
            http.BaseAddress = new Uri(sito, "Handlers/Valrefen/");
            http.Timeout = TimeSpan.FromSeconds(30);
            Token = token;
        }

        /// <summary>
        /// Sent without the token so it can run before login; the version text is escaped before
        /// going into the query string.
        /// </summary>
        public Task<VersioneValrefen> VerificaVersioneAsync(Version versione,
            CancellationToken ct = default) =>
            Invia<VersioneValrefen>(HttpMethod.Get,
                "Versione.ashx?versione=" + Uri.EscapeDataString(versione.ToString()),
                corpo: null, conToken: false, ct);

        public async Task<RispostaAccesso> AccediAsync(string callsign, string password,
            string dispositivo, CancellationToken ct = default)
        {
            var risposta = await Invia<RispostaAccesso>(HttpMethod.Post, "Accesso.ashx",
                new JsonObject
                {
                    ["callsign"] = callsign,
                    ["password"] = password,
                    ["dispositivo"] = dispositivo
                }, conToken: false, ct);
            // Keeping the returned token is what lets the later calls that require conToken
            // succeed.
            Token = risposta.Token;
            return risposta;
        }

        public async Task<Pilota> ProfiloAsync(CancellationToken ct = default)
        {
            // Same handler as login, but a GET with the token; the pilot arrives wrapped in an
            // object and is unwrapped here.
            var risposta = await Invia<ContenitorePilota>(HttpMethod.Get, "Accesso.ashx",
                corpo: null, conToken: true, ct);
            return risposta.Pilota;
        }

        /// <summary>Chiude la sessione sul sito e dimentica il token.</summary>
        public async Task EsciAsync(CancellationToken ct = default)
        {
            // The token is cleared only after the site accepts the logout; if Invia throws, Token
            // keeps its value.
            await Invia<JsonObject>(HttpMethod.Post, "Esci.ashx", new JsonObject(),
                conToken: true, ct);
            Token = null;
        }

        /// <summary>Il volo pronto a partire, o null se il pilota non ne ha.</summary>
        public async Task<VoloAssegnato?> VoloAsync(CancellationToken ct = default)
        {
            // Only a 404 carrying code "nessun_volo" means no flight and yields null; any other
            // error still propagates.
            try
            {
                var risposta = await Invia<ContenitoreVolo>(HttpMethod.Get, "Volo.ashx",
                    corpo: null, conToken: true, ct);
                return risposta.Volo;
            }
            catch (ErrorePiattaforma e) when (e.Stato == 404 && e.Codice == "nessun_volo")
            {
                return null;
            }
        }

        public async Task<EsitoStato> AggiornaStatoAsync(int idVolo,
            AggiornamentoStato aggiornamento, CancellationToken ct = default)
        {
            var corpo = new JsonObject { ["idVolo"] = idVolo };
            // Only the parts present in the update go into the body: state and position when
            // non-null, network and simulator only when their Aggiorna flags are set.
            if (aggiornamento.Stato is { } stato) corpo["stato"] = stato;
            if (aggiornamento.AggiornaRete) corpo["rete"] = aggiornamento.Rete;
            if (aggiornamento.AggiornaSimulatore) corpo["simulatore"] = aggiornamento.Simulatore;
            if (aggiornamento.Posizione is { } p)
                corpo["posizione"] = new JsonObject
                {
                    ["latitudine"] = p.Latitudine,
                    ["longitudine"] = p.Longitudine,
                    ["prua"] = p.Prua,
                    ["quota"] = p.Quota
                };

            // A 409 with code "volo_non_valido" becomes an ordinary result rather than an
            // exception; other failures still throw.
            try
            {
                return await Invia<EsitoStato>(HttpMethod.Post, "Stato.ashx", corpo,
                    conToken: true, ct);
            }
            catch (ErrorePiattaforma e) when (e.Stato == 409 && e.Codice == "volo_non_valido")
            {
                // A rejected flight is reported as not valid, with state 0.
                return new EsitoStato(Valido: false, Stato: 0);
            }
        }

        /// <summary>Telex ACARS. True se inviato, false se ACARS non è configurato.</summary>
        public async Task<bool> InviaTelexAsync(int idVolo, string tipo, int? minuti = null,
            string? gate = null, CancellationToken ct = default)
        {
            // Minutes and gate are added only when supplied, so the site sees them as absent
            // rather than null.
            var corpo = new JsonObject { ["idVolo"] = idVolo, ["tipo"] = tipo };
            if (minuti != null) corpo["minuti"] = minuti.Value;
            if (gate != null) corpo["gate"] = gate;

            try
            {
                await Invia<JsonObject>(HttpMethod.Post, "Acars.ashx", corpo,
                    conToken: true, ct);
                return true;
            }
            catch (ErrorePiattaforma e) when (e.Stato == 503 &&
                                              e.Codice == "acars_non_configurato")
            {
                return false;
            }
        }

        public async Task<EsitoReport> InviaReportAsync(int idVolo,
            GalleNor.Report.DatiReport report, CancellationToken ct = default)
        {
            // The report's own JSON is nested under "report" beside the flight id.
            var corpo = new JsonObject
            {
                ["idVolo"] = idVolo,
                ["report"] = report.InJson()
            };
            return await Invia<EsitoReport>(HttpMethod.Post, "Report.ashx", corpo,
                conToken: true, ct);
        }

        private async Task<T> Invia<T>(HttpMethod metodo, string percorso, JsonNode? corpo,
            bool conToken, CancellationToken ct)
        {
            using var richiesta = new HttpRequestMessage(metodo, percorso);
            if (corpo != null)
                richiesta.Content = JsonContent.Create(corpo, options: Json);
            // The token check happens before any network traffic, so a missing token fails at once
            // with status 403 and code "token".
            if (conToken)
            {
                if (string.IsNullOrEmpty(Token))
                    throw new ErrorePiattaforma(403, "token", "Accesso richiesto: fai il login in VALREFEN.", null);
                richiesta.Headers.Add(IntestazioneToken, Token);
            }

            HttpResponseMessage risposta;
            // Connection failures and timeouts become status 0 with code "rete". A timeout shows
            // up as TaskCanceledException while the caller's token is not cancelled; a
            // cancellation the caller requested propagates unchanged.
            try
            {
                risposta = await http.SendAsync(richiesta, ct);
            }
            catch (Exception e) when (e is HttpRequestException ||
                                      (e is TaskCanceledException && !ct.IsCancellationRequested))
            {
                throw new ErrorePiattaforma(0, "rete",
                    "Impossibile contattare garbeza.example. Controlla la connessione.", e);
            }

            using (risposta)
            {
                var testo = await risposta.Content.ReadAsStringAsync(ct);
                // A 2xx body is read with web JSON defaults (camelCase, case-insensitive names),
                // and malformed JSON is reported with code "risposta" and the real status.
                if (risposta.IsSuccessStatusCode)
                {
                    try
                    {
                        return JsonSerializer.Deserialize<T>(testo, Json)!;
                    }
                    catch (JsonException e)
                    {
                        throw new ErrorePiattaforma((int)risposta.StatusCode, "risposta",
                            "Risposta del sito non valida.", e);
                    }
                }

                // Defaults for an error reply: for status 500 they are code "http" and "Errore del
                // sito (500).". String fields "errore" and "messaggio" in a JSON body replace
                // them.
                string codice = "http";
                string messaggio = $"Errore del sito ({(int)risposta.StatusCode}).";
                try
                {
                    var errore = JsonNode.Parse(testo);
                    codice = errore?["errore"]?.GetValue<string>() ?? codice;
                    messaggio = errore?["messaggio"]?.GetValue<string>() ?? messaggio;
                }
                catch (Exception) { /* risposta non JSON: resta il codice HTTP */ }

                // Any 401 is reported with code "token" whatever the body said, matching the
                // missing-token case above.
                if (risposta.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    codice = "token";

                throw new ErrorePiattaforma((int)risposta.StatusCode, codice, messaggio, null);
            }
        }

        public void Dispose() => http.Dispose();

        /// <summary>
        /// Private wrappers for replies shaped as an object holding "pilota" or "volo"; Volo may be
        /// null.
        /// </summary>
        private sealed record ContenitorePilota(Pilota Pilota);
        private sealed record ContenitoreVolo(VoloAssegnato? Volo);
    }
}

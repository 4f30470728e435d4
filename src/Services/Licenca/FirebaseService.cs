/*
 * Signs a user in through the identity REST endpoints, refreshes the session's tokens, asks for
 * password-reset e-mails and reads the user's licence document from Firestore. Each public method
 * first checks that the API key or the project is configured, builds its address through Url and
 * sends through EnviarAsync, which hands back either the parsed JSON or a message already
 * translated by CodigoErro and Traduzir. Sessions from LoginAsync and RefreshAsync are written to
 * sessao.json in the settings folder. CarregarSessao reads that file back as it is, expiry
 * included, and LimparSessao deletes it. GetLicencaAsync needs a session's id token and uid, so it
 * comes after a sign-in or a refresh.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Vellaren.Models;
using Vellaren.Services.Settings;

namespace Vellaren.Services.Licenca;

/// <summary>
/// Sign-in (Firebase Authentication) and licence read (Firestore) over their REST APIs. Every
/// failure comes back as a Portuguese message or a null result; none escapes as an exception.
/// </summary>
public static class FirebaseService
{
    /// <summary>
    /// Licences live at licencas/{uid}, one document per user.
    /// </summary>
    private const string ColecaoLicencas = "licencas";
    private const string NaoConfigurado  = "O serviço de login não está configurado. Entre em contato com o suporte.";
    /// <summary>
    /// Returned when sending or reading throws, which includes the 20-second timeout.
    /// </summary>
    private const string SemConexao      = "Não foi possível conectar ao servidor. Verifique sua internet.";

    /// <summary>
    /// A single client shared by every request, so connections are reused; the timeout applies to
    /// each request on its own.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Recomputed on each access from the settings folder.
    /// </summary>
    private static string CaminhoSessao => Path.Combine(UserSettingsService.Pasta, "sessao.json");

    public static SessaoFirebase? CarregarSessao()
    {
        try
        {
            // A missing file means no saved session.
            if (!File.Exists(CaminhoSessao)) return null;
            // An unreadable file or invalid JSON falls to the catch and also gives null.
            return JsonSerializer.Deserialize<SessaoFirebase>(File.ReadAllText(CaminhoSessao));
        }
        catch { return null; }
    }

    public static void LimparSessao()
    {
        // Deleting a file that does not exist does not throw; any other error is ignored.
        try { File.Delete(CaminhoSessao); } catch { }
    }

    private static void SalvarSessao(SessaoFirebase sessao)
    {
        try
        {
            // Creates the settings folder on the first save and does nothing if it exists. A
            // failed save is silent, so the session still works for this run but is not found on
            // the next start.
            Directory.CreateDirectory(UserSettingsService.Pasta);
            File.WriteAllText(CaminhoSessao, JsonSerializer.Serialize(sessao));
        }
        catch { }
    }

    /// <summary>Signs in with e-mail and password and saves the session it gets.</summary>
    public static async Task<(SessaoFirebase?, string?)> LoginAsync(string email, string senha)
    {
        string? chave = UserSettingsService.FirebaseApiKey;
        // Without a key there is nothing to call, so the user gets the "not configured" message.
        if (string.IsNullOrWhiteSpace(chave)) return (null, NaoConfigurado);

        // returnSecureToken asks the endpoint to include idToken and refreshToken in its answer.
        var (json, erro) = await EnviarAsync(HttpMethod.Post,
            Url("identitytoolkit.googleapis.com", "v1/accounts:signInWithPassword?key=" + chave),
            JsonContent.Create(new { email, password = senha, returnSecureToken = true }));
        // EnviarAsync gives null JSON on any failure, together with the message to show.
        if (json is not JsonElement r) return (null, erro);

        try
        {
            // GetProperty throws when idToken, refreshToken or localId is absent, which the catch
            // turns into the "unexpected answer" message. With expiresIn "3600", ExpiraEm is one
            // hour from now; a missing or unparseable value also falls back to 3600 seconds.
            var sessao = new SessaoFirebase
            {
                IdToken      = r.GetProperty("idToken").GetString() ?? "",
                RefreshToken = r.GetProperty("refreshToken").GetString() ?? "",
                Uid          = r.GetProperty("localId").GetString() ?? "",
                Email        = r.TryGetProperty("email", out var e) ? e.GetString() ?? email : email,
                ExpiraEm     = DateTime.UtcNow.AddSeconds(Segundos(r, "expiresIn")),
            };
            // Saved before returning so CarregarSessao finds it on the next start.
            SalvarSessao(sessao);
            return (sessao, null);
        }
        catch { return (null, Traduzir(null)); }
    }

    /// <summary>Trades the refresh token for a new id token; null when the service refuses it.</summary>
    public static async Task<SessaoFirebase?> RefreshAsync(SessaoFirebase sessao)
    {
        string? chave = UserSettingsService.FirebaseApiKey;
        // No message here: callers only learn that the refresh did not happen.
        if (string.IsNullOrWhiteSpace(chave)) return null;

        // This endpoint takes a form-encoded body and answers in snake_case (id_token,
        // refresh_token, user_id), unlike the sign-in endpoint.
        var (json, _) = await EnviarAsync(HttpMethod.Post,
            Url("securetoken.googleapis.com", "v1/token?key=" + chave),
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = sessao.RefreshToken,
            }));
        // The translated error is discarded; a rejected or expired refresh token and a network
        // failure both give null.
        if (json is not JsonElement r) return null;

        try
        {
            // The e-mail is carried over from the old session; the uid too when the answer has no
            // user_id.
            var nova = new SessaoFirebase
            {
                IdToken      = r.GetProperty("id_token").GetString() ?? "",
                RefreshToken = r.GetProperty("refresh_token").GetString() ?? "",
                Uid          = r.TryGetProperty("user_id", out var u) ? u.GetString() ?? sessao.Uid : sessao.Uid,
                Email        = sessao.Email,
                ExpiraEm     = DateTime.UtcNow.AddSeconds(Segundos(r, "expires_in")),
            };
            // Overwrites sessao.json, so the new refresh token replaces the old one.
            SalvarSessao(nova);
            return nova;
        }
        catch { return null; }
    }

    /// <summary>Reads the user's licence document, which is keyed by uid.</summary>
    public static async Task<(LicencaInfo?, string?)> GetLicencaAsync(SessaoFirebase sessao)
    {
        string? projeto = UserSettingsService.FirebaseProjeto;
        if (string.IsNullOrWhiteSpace(projeto)) return (null, NaoConfigurado);

        // Project and uid are escaped so their characters cannot change the path; "(default)"
        // names the project's default database.
        var pedido = new HttpRequestMessage(HttpMethod.Get, Url("firestore.googleapis.com",
            $"v1/projects/{Uri.EscapeDataString(projeto)}/databases/(default)/documents/{ColecaoLicencas}/{Uri.EscapeDataString(sessao.Uid)}"));
        // An expired id token comes back as an error whose status CodigoErro reads, for example
        // UNAUTHENTICATED, which becomes "Sessão expirada".
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessao.IdToken);

        // Uses the overload that takes a whole request because this call needs the Authorization
        // header.
        var (json, erro) = await EnviarAsync(pedido);
        if (json is not JsonElement doc) return (null, erro);

        try
        {
            // Firestore wraps each field in a typed object such as {"stringValue": ...}. A
            // document without "fields" throws and ends in the "invalid format" message.
            var campos = doc.GetProperty("fields");
            var licenca = new LicencaInfo
            {
                Uid         = sessao.Uid,
                Email       = Texto(campos, "email") ?? sessao.Email,
                Ativo       = campos.TryGetProperty("ativo", out var a) && a.TryGetProperty("booleanValue", out var b) && b.GetBoolean(),
                Plano       = Texto(campos, "plano") ?? "",
                PlanoOrigem = Texto(campos, "planoOrigem") ?? "",
            };
            // If any level of modulos is missing, Modulos is left as LicencaInfo created it;
            // entries that are not strings are skipped.
            if (campos.TryGetProperty("modulos", out var m)
                && m.TryGetProperty("arrayValue", out var lista)
                && lista.TryGetProperty("values", out var valores))
            {
                foreach (var v in valores.EnumerateArray())
                    if (v.TryGetProperty("stringValue", out var s) && s.GetString() is string modulo)
                        licenca.Modulos.Add(modulo);
            }
            // AssumeUniversal with AdjustToUniversal yields a UTC DateTime. An unparseable
            // timestamp throws into the catch, and a missing validade leaves Validade at its
            // default.
            if (campos.TryGetProperty("validade", out var val) && val.TryGetProperty("timestampValue", out var ts))
                licenca.Validade = DateTime.Parse(ts.GetString()!, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return (licenca, null);
        }
        catch { return (null, "Licença em formato inválido. Entre em contato com o suporte."); }
    }

    /// <summary>Asks the service to e-mail a password-reset link; null means it was sent.</summary>
    public static async Task<string?> EnviarResetSenhaAsync(string email)
    {
        string? chave = UserSettingsService.FirebaseApiKey;
        if (string.IsNullOrWhiteSpace(chave)) return NaoConfigurado;

        var (json, erro) = await EnviarAsync(HttpMethod.Post,
            Url("identitytoolkit.googleapis.com", "v1/accounts:sendOobCode?key=" + chave),
            JsonContent.Create(new { requestType = "PASSWORD_RESET", email }));
        // Only a null JSON means failure; the body of a successful answer is not used.
        return json is null ? erro : null;
    }

    /// <summary>
    /// The service's own host, or the same path under the configured server, the way the
    /// service's emulators are addressed.
    /// </summary>
    private static string Url(string host, string caminho)
    {
        // With a server configured, the service host becomes the first path segment. A servidor
        // "S/" and a servidor "S" both give "S/{host}/{caminho}", because the trailing slash is
        // trimmed.
        string? servidor = UserSettingsService.FirebaseServidor;
        return string.IsNullOrWhiteSpace(servidor)
            ? $"https://{host}/{caminho}"
            : $"{servidor.TrimEnd('/')}/{host}/{caminho}";
    }

    /// <summary>
    /// The other overload disposes the request, and with it this content.
    /// </summary>
    private static Task<(JsonElement?, string?)> EnviarAsync(HttpMethod metodo, string url, HttpContent corpo)
        => EnviarAsync(new HttpRequestMessage(metodo, url) { Content = corpo });

    /// <summary>The answer's JSON on success; otherwise the service's error as a message.</summary>
    private static async Task<(JsonElement?, string?)> EnviarAsync(HttpRequestMessage pedido)
    {
        // Any throw from sending or reading the body ends in SemConexao.
        try
        {
            using var resposta = await _http.SendAsync(pedido);
            string corpo = await resposta.Content.ReadAsStringAsync();
            JsonElement? json = null;
            // The body is parsed even on error statuses so the error code can be read. A body that
            // is not JSON leaves json null. Clone makes the element independent of the
            // JsonDocument.
            try { json = JsonDocument.Parse(corpo).RootElement.Clone(); } catch { }

            // A success status with a body that is not JSON still counts as failure and gives
            // Traduzir(null).
            if (resposta.IsSuccessStatusCode && json is not null) return (json, null);
            return (null, Traduzir(json is JsonElement j ? CodigoErro(j) : null));
        }
        catch { return (null, SemConexao); }
        finally { pedido.Dispose(); }
    }

    /// <summary>
    /// Sign-in errors carry the code in "message" ("TOO_MANY_ATTEMPTS_TRY_LATER : ..."), database
    /// errors in "status".
    /// </summary>
    private static string? CodigoErro(JsonElement json)
    {
        // An absent "error", or one that is not an object, gives null and so the generic message.
        if (!json.TryGetProperty("error", out var erro) || erro.ValueKind != JsonValueKind.Object) return null;
        string? mensagem = erro.TryGetProperty("message", out var m) ? m.GetString() : null;
        // "TOO_MANY_ATTEMPTS_TRY_LATER : Too many…" splits at " : " into the code
        // TOO_MANY_ATTEMPTS_TRY_LATER. A message without the separator is taken whole.
        string? codigo   = mensagem?.Split(" : ")[0].Trim();
        // Only upper-case letters and underscores count as a code, so prose messages (Firestore's)
        // fall through to "status", such as PERMISSION_DENIED. A code with digits also fails this
        // test.
        if (!string.IsNullOrEmpty(codigo) && codigo.All(c => char.IsUpper(c) || c == '_')) return codigo;
        return erro.TryGetProperty("status", out var s) ? s.GetString() : null;
    }

    /// <summary>
    /// Known codes get a fixed text; null gets "unexpected answer"; any other code is shown in
    /// parentheses.
    /// </summary>
    private static string Traduzir(string? codigo) => codigo switch
    {
        "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS"
                                      => "E-mail ou senha incorretos.",
        "INVALID_EMAIL"               => "E-mail inválido.",
        "MISSING_PASSWORD"            => "Digite sua senha.",
        "USER_DISABLED"               => "Esta conta foi desativada. Entre em contato com o suporte.",
        "TOO_MANY_ATTEMPTS_TRY_LATER" => "Muitas tentativas. Aguarde alguns minutos e tente novamente.",
        "TOKEN_EXPIRED" or "INVALID_REFRESH_TOKEN" or "INVALID_ID_TOKEN" or "USER_NOT_FOUND" or "UNAUTHENTICATED"
                                      => "Sessão expirada. Faça login novamente.",
        "PERMISSION_DENIED"           => "Acesso à licença negado. Entre em contato com o suporte.",
        "NOT_FOUND"                   => "Nenhuma licença encontrada para esta conta.",
        null                          => "Resposta inesperada do servidor.",
        _                             => $"Erro do servidor ({codigo}).",
    };

    /// <summary>
    /// Null when the field is missing or is not a stringValue. GetString throws if stringValue
    /// holds a non-string, and the caller's catch handles it.
    /// </summary>
    private static string? Texto(JsonElement campos, string nome)
        => campos.TryGetProperty(nome, out var c) && c.TryGetProperty("stringValue", out var s) ? s.GetString() : null;

    /// <summary>The service sends durations as strings of seconds.</summary>
    private static double Segundos(JsonElement json, string nome)
        => json.TryGetProperty(nome, out var v) && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) ? s : 3600;
}

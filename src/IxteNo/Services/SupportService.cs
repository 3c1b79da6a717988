using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxteNo.Services;

/// <summary>
/// Suporte dentro do app: abre, acompanha e encaminha o chamado desta instalação pelo servidor
/// de suporte. O token do chamado fica guardado neste PC.
/// </summary>
public class SupportService
{
    private readonly Database _db;
    private const string TokenKey = "support_token";
    private static readonly string Version = typeof(SupportService).Assembly.GetName().Version?.ToString(3) ?? "dev";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public SupportService(Database db) { _db = db; }

    private static string Base => OnlineLicense.ApiBase + "/support";

    /// <summary>Token do chamado aberto neste PC; null quando não há nenhum.</summary>
    private string? Token
    {
        get
        {
            var t = _db.Get(TokenKey);
            return string.IsNullOrEmpty(t) ? null : t;
        }
    }

    public bool HasTicket => Token is not null;

    /// <summary>Abre um chamado. O token fica guardado neste PC e nunca volta pro navegador.</summary>
    public async Task<(int status, JsonNode? json)> OpenAsync(string subject)
    {
        var uuid = _db.Get("lic_uuid");
        if (string.IsNullOrEmpty(uuid))
            return (409, Err("Cadastre esta instalação (menu Licença) antes de chamar o suporte."));

        var hw = await Task.Run(HardwareInfo.Collect);
        // Hardware info is gathered on a worker thread because collecting it can block; the server
        // receives its parts next to the license id.
        var (status, json) = await SendAsync(HttpMethod.Post, Base, new
        {
            license_uuid = uuid,
            hw = hw.Parts,
            subject = subject.Trim(),
            v = Version,
        });
        // Only a success that carries a token links this PC to the ticket; any other reply is
        // passed back unchanged.
        if (status is 200 or 201)
        {
            var token = json?["token"]?.GetValue<string>();
            if (token is not null)
            {
                _db.Set(TokenKey, token);
                _db.Log("suporte", "Chamado de suporte aberto.");
                // The token is blanked in the returned JSON, so only the copy stored here can
                // reach the server again.
                json!["token"] = null; // quem chamou nem precisa saber que está guardado
            }
        }
        return (status, json);
    }

    /// <summary>Espelho de GET /support/:token?msg=&amp;sig= — ou { none:true } se não há chamado.</summary>
    public async Task<(int status, JsonNode? json)> PollAsync(long msg, long sig)
    {
        var token = Token;
        if (token is null) return (200, new JsonObject { ["none"] = true });
        var (status, json) = await SendAsync(HttpMethod.Get, $"{Base}/{token}?msg={msg}&sig={sig}", null);
        // A 404 means the server no longer has the ticket, so the stored token is cleared and the
        // caller sees the same "none" reply as a PC that never opened one.
        if (status == 404) // o chamado deixou de existir
        {
            _db.Set(TokenKey, "");
            return (200, new JsonObject { ["none"] = true });
        }
        return (status, json);
    }

    /// <summary>Encaminha uma ação do chamado — o token sai daqui, nunca do navegador.</summary>
    public async Task<(int status, JsonNode? json)> ForwardAsync(string action, object? payload)
    {
        var token = Token;
        if (token is null) return (409, Err("Não há chamado aberto."));
        var (status, json) = await SendAsync(HttpMethod.Post, $"{Base}/{token}/{action}", payload);
        // The link is cleared after a successful "close", or after a 404 on any action, since both
        // mean the ticket is gone.
        if (action == "close" && status is >= 200 and < 300 || status == 404)
            _db.Set(TokenKey, "");
        return (status, json);
    }

    /// <summary>Esquece o chamado daqui: só remove o vínculo com o ticket.</summary>
    public void Forget() => _db.Set(TokenKey, "");

    private static JsonNode Err(string msg) => new JsonObject { ["error"] = msg };

    /// <summary>
    /// Never throws for network failures or timeouts: they become 503 with a readable message.
    /// Non-success replies are replaced by an error object that uses the server's "message" when it
    /// has one.
    /// </summary>
    private static async Task<(int status, JsonNode? json)> SendAsync(HttpMethod method, string url, object? payload)
    {
        try
        {
            using var req = new HttpRequestMessage(method, url);
            req.Headers.Accept.ParseAdd("application/json");
            if (payload is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            JsonNode? json = null;
            // Empty or non-JSON bodies leave json null rather than failing the call.
            try { json = JsonNode.Parse(body); } catch { /* resposta sem JSON */ }
            var status = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
            {
                var msg = json?["message"]?.GetValue<string>()
                          ?? (status == 404 ? "Chamado não encontrado." : $"O servidor respondeu {status}.");
                return (status, Err(msg));
            }
            return (status, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return (503, Err("Sem conexão com o servidor de suporte."));
        }
    }
}

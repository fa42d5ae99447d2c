// A stand-in for the bank's REST API, used on this machine in place of the bank.
// It issues OAuth2 password-grant tokens, checks them, and keeps payments (initiate, submit with
// OTP, get), answering with their state. Field names come from the callers in src/Global.cs
// (createAPIToken, callWebService, initiatePayment, pushPaymentToDB, submitPayment,
// updatePaymentResponse) and src/elriDor.Rec.cs (GETPayment). Nothing is canned: every answer is
// built from what the client sent and what is stored.
//
// Usage: dotnet BankApiStandIn.dll [--port 8085] [--settings FILE] [--store FILE]
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BankApiStandIn;

public sealed class Settings
{
    public string client_id { get; set; }
    public string client_secret { get; set; }
    public string grant_type { get; set; }
    public string scope { get; set; }
    public string username { get; set; }
    public string password { get; set; }
    public string otp { get; set; }
    public string token_type { get; set; } = "Bearer";
    public int token_lifetime_seconds { get; set; } = 3600;
    public int refresh_token_lifetime_seconds { get; set; } = 86400;
    public int authorization_expiry_minutes { get; set; } = 30;
    public int execute_after_seconds { get; set; }
    public decimal charge_amount_our { get; set; }
}

// The payment as the client's PaymentResponse reads it.
public sealed class Payment
{
    public string PaymentId { get; set; }
    public string PaymentStatus { get; set; }
    public string PaymentIBAN { get; set; }
    public string ContactPhoneNumber { get; set; }
    public decimal TotalAmount { get; set; }
    public string TotalAmountCCY { get; set; }
    public decimal? ExchangeRate { get; set; }
    public string ExpiryDate { get; set; }
    public string ResponseMessage { get; set; }
    public JsonObject BeneficiaryDetails { get; set; }
    public JsonObject TransactionDetails { get; set; }
    public JsonObject Charges { get; set; }
    public JsonArray TransactionHistoryList { get; set; }
    public JsonObject Authorization { get; set; }
}

public sealed class StoredPayment
{
    public Payment Payment { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? SubmittedAt { get; set; }
}

public sealed class Store
{
    public long Sequence { get; set; }
    public Dictionary<string, DateTime> Tokens { get; set; } = new();
    public Dictionary<string, StoredPayment> Payments { get; set; } = new();
}

sealed class ApiError : Exception
{
    public readonly int Status; public readonly JsonObject Body;
    public ApiError(int status, string code, string message) : base(message)
    { Status = status; Body = new JsonObject { ["ErrorCode"] = code, ["ErrorMessage"] = message }; }
    public ApiError(int status, JsonObject body) : base(body.ToJsonString()) { Status = status; Body = body; }
}

public static class Program
{
    const string Pending = "PENDING AUTHORIZATION", PendingExec = "PENDING EXECUTION";
    static Settings S;
    static Store Db = new();
    static string StorePath;
    static readonly object Lock = new();
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task<int> Main(string[] args)
    {
        int port = 8085;
        string settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--settings": settingsPath = args[i + 1]; break;
                case "--store": StorePath = Path.GetFullPath(args[i + 1]); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        S = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (StorePath != null && File.Exists(StorePath))
            Db = JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath), Json) ?? new Store();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Log($"bank API stand-in listening on http://127.0.0.1:{port} (settings {settingsPath}, store {StorePath ?? "memory only"})");
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            _ = Task.Run(() => Handle(ctx));
        }
    }

    static void Log(string line) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url.AbsolutePath.TrimEnd('/');
        int status; JsonNode answer;
        try
        {
            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            lock (Lock) answer = Route(req.HttpMethod.ToUpperInvariant(), path, req, body);
            status = 200;
        }
        catch (ApiError e) { status = e.Status; answer = e.Body; }
        catch (Exception e) { status = 500; answer = new JsonObject { ["ErrorCode"] = "500", ["ErrorMessage"] = "internal error: " + e.Message }; }
        Log($"{req.RemoteEndPoint} {req.HttpMethod} {req.Url.PathAndQuery} -> {status} {Summary(answer)}");
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString(Json));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // Chunked, not Content-Length: Mono's HttpWebRequest (as the client uses it, never
            // closing its responses) frees a connection after a POST only when the body ends by
            // its own framing or by the close; with Content-Length the third POST waits for a slot.
            ctx.Response.SendChunked = true;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception e) { Log("could not answer: " + e.Message); }
    }

    static string Summary(JsonNode n)
    {
        if (n is JsonObject o)
        {
            if (o["PaymentId"] != null) return $"PaymentId={o["PaymentId"]} PaymentStatus={o["PaymentStatus"]}";
            if (o["access_token"] != null) return "token issued, expires_in=" + o["expires_in"];
            return o.ToJsonString(Json);
        }
        return n is JsonArray a ? a.Count + " payments" : "";
    }

    static JsonNode Route(string method, string path, HttpListenerRequest req, string body)
    {
        Match m;
        if (path == "/oauth2/token")
            return method == "POST" ? IssueToken(body) : throw NotAllowed(method, path);
        if (path == "/payments")
        {
            if (method != "POST" && method != "GET") throw NotAllowed(method, path);
            CheckAuth(req);
            return method == "POST" ? Initiate(body) : new JsonArray(Db.Payments.Values.Select(p => (JsonNode)ToJson(Advance(p))).ToArray());
        }
        if ((m = Regex.Match(path, "^/payments/([^/]+)/submit$")).Success)
        {
            if (method != "POST") throw NotAllowed(method, path);
            CheckAuth(req);
            return Submit(Uri.UnescapeDataString(m.Groups[1].Value), body);
        }
        if ((m = Regex.Match(path, "^/payments/([^/]+)$")).Success)
        {
            if (method != "GET") throw NotAllowed(method, path);
            CheckAuth(req);
            return ToJson(Advance(Find(Uri.UnescapeDataString(m.Groups[1].Value))));
        }
        throw new ApiError(404, "404", $"no resource at {path}");
    }

    static ApiError NotAllowed(string method, string path) => new(405, "405", $"method {method} is not allowed on {path}");

    // ---- OAuth2 token (form-encoded, password grant) ----
    static JsonNode IssueToken(string body)
    {
        var form = new Dictionary<string, string>();
        foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0) throw OAuth(400, "invalid_request", "malformed form body");
            form[Uri.UnescapeDataString(pair[..eq].Replace('+', ' '))] = pair[(eq + 1)..];
        }
        string Field(string name)
        {
            if (!form.TryGetValue(name, out string raw) || raw.Length == 0) throw OAuth(400, "invalid_request", $"missing {name}");
            return raw;
        }
        // The client does not URL-escape its values, so a value matches raw or decoded.
        bool Same(string raw, string expected) => raw == expected || Uri.UnescapeDataString(raw.Replace('+', ' ')) == expected;

        string clientId = Field("client_id"), secret = Field("client_secret"), grant = Field("grant_type"),
               scope = Field("scope"), user = Field("username"), pass = Field("password");
        if (!Same(clientId, S.client_id) || !Same(secret, S.client_secret)) throw OAuth(401, "invalid_client", "unknown client or wrong secret");
        if (!Same(grant, S.grant_type)) throw OAuth(400, "unsupported_grant_type", $"grant_type must be {S.grant_type}");
        if (!Same(scope, S.scope)) throw OAuth(400, "invalid_scope", $"scope must be {S.scope}");
        if (!Same(user, S.username) || !Same(pass, S.password)) throw OAuth(400, "invalid_grant", "wrong username or password");

        string token = RandomHex(24);
        var now = DateTime.Now;
        Db.Tokens[token] = now.AddSeconds(S.token_lifetime_seconds);
        foreach (var old in Db.Tokens.Where(t => t.Value < now).Select(t => t.Key).ToList()) Db.Tokens.Remove(old);
        Save();
        return new JsonObject
        {
            ["token_type"] = S.token_type,
            ["access_token"] = token,
            ["expires_in"] = S.token_lifetime_seconds,
            ["refresh_Token"] = RandomHex(24),
            ["scope"] = S.scope,
            ["consented_on"] = new DateTimeOffset(now).ToUnixTimeSeconds(),
            ["refresh_token_expires_in"] = S.refresh_token_lifetime_seconds,
        };
    }

    static ApiError OAuth(int status, string error, string description) =>
        new(status, new JsonObject { ["error"] = error, ["error_description"] = description });

    static void CheckAuth(HttpListenerRequest req)
    {
        string clientId = req.Headers["X-IBM-Client-Id"];
        if (clientId != S.client_id) throw new ApiError(401, "401", "missing or unknown X-IBM-Client-Id");
        string auth = req.Headers["Authorization"] ?? "";
        int sp = auth.IndexOf(' ');
        if (sp <= 0 || !auth[..sp].Equals(S.token_type, StringComparison.OrdinalIgnoreCase))
            throw new ApiError(401, "401", $"Authorization header must be '{S.token_type} <access_token>'");
        string token = auth[(sp + 1)..].Trim();
        if (!Db.Tokens.TryGetValue(token, out DateTime expires)) throw new ApiError(401, "401", "unknown access token");
        if (expires <= DateTime.Now) throw new ApiError(401, "401", "access token expired");
    }

    // ---- payments ----
    static JsonObject ParseObject(string body)
    {
        try { if (JsonNode.Parse(body) is JsonObject o) return o; }
        catch (JsonException) { }
        throw new ApiError(400, "400", "request body is not a JSON object");
    }

    static string Str(JsonObject o, string name, bool required)
    {
        JsonNode n = o[name];
        if (n == null) { if (required) throw new ApiError(400, "400", $"{name} is required"); return ""; }
        if (n.GetValueKind() != JsonValueKind.String) throw new ApiError(400, "400", $"{name} must be a string");
        string v = n.GetValue<string>();
        if (required && string.IsNullOrWhiteSpace(v)) throw new ApiError(400, "400", $"{name} must not be empty");
        return v;
    }

    static JsonNode Initiate(string body)
    {
        JsonObject r = ParseObject(body);
        if (r["BeneficiaryDetails"] is not JsonObject ben) throw new ApiError(400, "400", "BeneficiaryDetails object is required");
        string benIban = Str(ben, "BeneficiaryIBAN", true), benName = Str(ben, "BeneficiaryName", true);
        foreach (string f in new[] { "BeneficiaryAddress", "BeneficiaryBankAddress", "BeneficiaryBankBIC", "BeneficiaryBankBranch", "BeneficiaryBankName" }) Str(ben, f, false);
        if (ben["Russia"] != null && ben["Russia"] is not JsonObject) throw new ApiError(400, "400", "BeneficiaryDetails.Russia must be an object");
        string debtorIban = Str(r, "PaymentIBAN", true), ccy = Str(r, "InstructedCCY", true), valueDate = Str(r, "ValueDate", true);
        if (!Regex.IsMatch(ccy, "^[A-Za-z]{3}$")) throw new ApiError(400, "400", "InstructedCCY must be a 3-letter currency code");
        if (!DateTime.TryParseExact(valueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new ApiError(400, "400", "ValueDate must be yyyy-MM-dd");
        decimal amount;
        JsonNode a = r["InstructedAmount"];
        if (a == null) throw new ApiError(400, "400", "InstructedAmount is required");
        if (a.GetValueKind() == JsonValueKind.Number) amount = a.GetValue<decimal>();
        else if (a.GetValueKind() != JsonValueKind.String || !decimal.TryParse(a.GetValue<string>(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            throw new ApiError(400, "400", "InstructedAmount must be a number");
        if (amount <= 0) throw new ApiError(400, "400", "InstructedAmount must be greater than zero");
        string charging = Str(r, "ChargingOption", false), phone = Str(r, "ContactPhoneNumber", false);

        var now = DateTime.Now;
        string id = $"PAY{now:yyyyMMdd}{++Db.Sequence:D6}";
        decimal charge = charging.Equals("OUR", StringComparison.OrdinalIgnoreCase) ? S.charge_amount_our : 0m;
        var p = new Payment
        {
            PaymentId = id,
            PaymentStatus = Pending,
            PaymentIBAN = debtorIban,
            ContactPhoneNumber = phone,
            TotalAmount = amount + charge,
            TotalAmountCCY = ccy.ToUpperInvariant(),
            ExchangeRate = 1m,
            ExpiryDate = now.AddMinutes(S.authorization_expiry_minutes).ToString("yyyy-MM-ddTHH:mm:ss"),
            ResponseMessage = "Payment initiated; awaiting authorisation with OTP",
            BeneficiaryDetails = (JsonObject)ben.DeepClone(),
            TransactionDetails = new JsonObject
            {
                ["EndToEndId"] = Str(r, "EndToEndId", false),
                ["InstrId"] = Str(r, "InstrId", false),
                ["DetailsofPayment"] = Str(r, "DetailsofPayment", false),
                ["InstructedAmount"] = amount,
                ["InstructedCCY"] = ccy.ToUpperInvariant(),
                ["IntermediaryBankBIC"] = Str(r, "IntermediaryBankBIC", false),
                ["DebtorIBAN"] = debtorIban,
                ["BeneficiaryIBAN"] = benIban,
                ["BeneficiaryName"] = benName,
                ["ValueDate"] = valueDate,
                ["CreationDateTime"] = now.ToString("yyyy-MM-ddTHH:mm:ss"),
            },
            Charges = new JsonObject { ["ChargingOption"] = charging, ["ChargeAmount"] = charge, ["ChargeCurrency"] = ccy.ToUpperInvariant() },
            TransactionHistoryList = new JsonArray(),
            Authorization = new JsonObject { ["Method"] = "OTP", ["Status"] = "PENDING", ["AuthorizedOn"] = null },
        };
        AddHistory(p, Pending, "Payment initiated");
        Db.Payments[id] = new StoredPayment { Payment = p, ExpiresAt = now.AddMinutes(S.authorization_expiry_minutes) };
        Save();
        return ToJson(Db.Payments[id]);
    }

    static JsonNode Submit(string id, string body)
    {
        StoredPayment sp = Advance(Find(id));
        string otp = Str(ParseObject(body), "OTP", true);
        if (otp != S.otp) throw new ApiError(403, "403", "wrong OTP");
        if (sp.Payment.PaymentStatus != Pending)
            throw new ApiError(409, "409", $"payment {id} is {sp.Payment.PaymentStatus} and cannot be submitted");
        var now = DateTime.Now;
        sp.SubmittedAt = now;
        sp.Payment.PaymentStatus = PendingExec;
        sp.Payment.ResponseMessage = "Payment authorised and submitted for execution";
        sp.Payment.Authorization["Status"] = "AUTHORIZED";
        sp.Payment.Authorization["AuthorizedOn"] = now.ToString("yyyy-MM-ddTHH:mm:ss");
        AddHistory(sp.Payment, PendingExec, "Authorised with OTP and submitted");
        Save();
        return ToJson(sp);
    }

    static StoredPayment Find(string id) =>
        Db.Payments.TryGetValue(id, out var sp) ? sp : throw new ApiError(404, "404", $"payment {id} not found");

    // Moves a payment on by the clock: an unauthorised payment lapses at its expiry; a submitted
    // one is executed.
    static StoredPayment Advance(StoredPayment sp)
    {
        var p = sp.Payment; var now = DateTime.Now;
        if (p.PaymentStatus == Pending && now > sp.ExpiresAt)
        {
            p.PaymentStatus = "CANCELLED"; p.ResponseMessage = "Authorisation window expired";
            AddHistory(p, p.PaymentStatus, p.ResponseMessage); Save();
        }
        else if (p.PaymentStatus == PendingExec && sp.SubmittedAt is DateTime at && now >= at.AddSeconds(S.execute_after_seconds))
        {
            p.PaymentStatus = "EXECUTED";
            p.ResponseMessage = "Payment executed";
            p.TransactionDetails["ExecutionDateTime"] = now.ToString("yyyy-MM-ddTHH:mm:ss");
            AddHistory(p, p.PaymentStatus, p.ResponseMessage); Save();
        }
        return sp;
    }


    static void AddHistory(Payment p, string status, string description) =>
        p.TransactionHistoryList.Add(new JsonObject
        {
            ["Status"] = status, ["Description"] = description, ["DateTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
        });

    static JsonNode ToJson(StoredPayment sp) => JsonSerializer.SerializeToNode(sp.Payment, Json);

    static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static void Save()
    {
        if (StorePath == null) return;
        string tmp = StorePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Db, Json));
        File.Move(tmp, StorePath, true);
    }
}

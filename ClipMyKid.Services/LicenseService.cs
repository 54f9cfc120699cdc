using System.Net.Http.Json;
using System.Text.Json;

namespace ClipMyKid.Services;

/// <summary>
/// Licence state of this computer. The licence server named by the CLIPMYKID_LICENSE_SERVER
/// setting (environment variable, base URL) decides every activation; the result is kept as
/// license.json in the program's data folder, next to the season library.
/// </summary>
public static class LicenseService
{
    public const string ServerSetting = "CLIPMYKID_LICENSE_SERVER";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Sync = new();
    private static LicenseState? _state;

    private static string StatePath =>
        Path.Combine(Path.GetDirectoryName(SeasonLibraryStore.Folder)!, "license.json");

    private static string? ServerUrl =>
        Environment.GetEnvironmentVariable(ServerSetting)?.Trim().TrimEnd('/') is { Length: > 0 } url ? url : null;

    /// <summary>Raised when the licensed state changes.</summary>
    public static event Action? Changed;

    public static bool IsLicensed => State.Active;

    public static string StatusText
    {
        get
        {
            var s = State;
            if (!s.Active) return "Free version";
            var plan = string.IsNullOrWhiteSpace(s.Plan) ? "License" : s.Plan + " license";
            return string.IsNullOrWhiteSpace(s.Email) ? $"{plan} active" : $"{plan} active for {s.Email}";
        }
    }

    /// <summary>The purchase page, on the configured licence server; empty when none is set.</summary>
    public static string BuyUrl => ServerUrl is { } url ? url + "/buy" : "";

    private static LicenseState State
    {
        get
        {
            lock (Sync)
            {
                return _state ??= Load();
            }
        }
    }

    private static LicenseState Load()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(StatePath), JsonOptions) ?? new();
        }
        catch
        {
            // An unreadable record counts as no licence.
        }
        return new LicenseState();
    }

    private static void Update(Action<LicenseState> change)
    {
        bool before, after;
        lock (Sync)
        {
            var s = _state ??= Load();
            before = s.Active;
            change(s);
            after = s.Active;
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(s, JsonOptions));
        }
        if (before != after) Changed?.Invoke();
    }

    private static string InstanceId
    {
        get
        {
            var id = State.InstanceId;
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                Update(s => s.InstanceId = id);
            }
            return id;
        }
    }

    private sealed record ServerReply(bool Success, string? Message, string? Email, string? Plan);

    private static async Task<ServerReply> PostAsync(string action, string key)
    {
        var url = ServerUrl ?? throw new HttpRequestException("no license server is set");
        // A plain body with a length (not chunked), which any small server can read.
        var body = JsonSerializer.Serialize(new { key, instanceId = InstanceId, instanceName = Environment.MachineName });
        using var response = await Http.PostAsync($"{url}/{action}",
            new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        return await response.Content.ReadFromJsonAsync<ServerReply>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
               ?? throw new HttpRequestException($"empty answer (HTTP {(int)response.StatusCode})");
    }

    private static string Unreachable(Exception ex) =>
        "The license server can't be reached (" + ex.Message + "). Check your internet connection and try again.";

    public static async Task<(bool Success, string Message)> ActivateAsync(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0) return (false, "Enter the license key from your purchase email.");
        ServerReply reply;
        try
        {
            reply = await PostAsync("activate", key);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, Unreachable(ex));
        }
        if (!reply.Success) return (false, reply.Message ?? "This license key was not accepted.");

        var now = DateTime.UtcNow;
        Update(s =>
        {
            s.Key = key;
            s.Email = reply.Email;
            s.Plan = reply.Plan;
            s.ActivatedUtc = now;
            s.LastValidatedUtc = now;
            s.Active = true;
        });
        return (true, reply.Message ?? "License activated. Thank you!");
    }

    /// <summary>Checks a stored activation with the server; an unreachable server leaves it as it is.</summary>
    public static async Task RefreshAsync()
    {
        var key = State.Key;
        if (!State.Active || string.IsNullOrEmpty(key)) return;
        try
        {
            var reply = await PostAsync("validate", key);
            Update(s =>
            {
                s.Active = reply.Success;
                if (reply.Success) s.LastValidatedUtc = DateTime.UtcNow;
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
        }
    }

    /// <summary>Releases this computer's activation on the server and removes it here.</summary>
    public static async Task<(bool Success, string Message)> DeactivateAsync()
    {
        var key = State.Key;
        var note = "";
        if (!string.IsNullOrEmpty(key))
        {
            try
            {
                var reply = await PostAsync("deactivate", key);
                if (!reply.Success && reply.Message is not null) note = " (server: " + reply.Message + ")";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                note = " The license server couldn't be told; the activation stays counted there until it can.";
            }
        }
        Update(s =>
        {
            s.Key = null;
            s.Email = null;
            s.Plan = null;
            s.ActivatedUtc = null;
            s.LastValidatedUtc = null;
            s.Active = false;
        });
        return (true, "This computer is deactivated." + note);
    }
}

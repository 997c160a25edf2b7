/*
 * Starts the built Dalrevel program as a separate dotnet process for end-to-end tests, on a
 * loopback port found free just before launch, with its data folder set to a new temporary
 * directory. StartAsync waits for the health endpoint and, unless told not to, runs the first-run
 * bootstrap and keeps the admin token that Send attaches by default. Run finds a program's dll
 * through an assembly metadata entry named after it, which also serves the licence server.
 * Disposal stops the process before deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Dalrevel.Tests;

/// <summary>
/// A reply from the service: its status and JSON body.
/// </summary>
public record Reply(HttpStatusCode Status, JsonNode? Body)
{
    /// <summary>
    /// Null when no body was parsed or the body lacks a message field.
    /// </summary>
    public string? Message => (string?)Body?["message"];
}

/// <summary>
/// Runs the built service on 127.0.0.1 with a free port and a temporary data folder, as a user starts it.
/// </summary>
public sealed class DalrevelServer : IAsyncDisposable
{
    public string DataPath { get; } = Directory.CreateTempSubdirectory("dalrevel-test").FullName;
    public HttpClient Http { get; }
    public string Token { get; set; } = "";
    private readonly Process process;

    private DalrevelServer(string[] settings)
    {
        var port = FreePort();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        process = Run("Dalrevel", port, ["--Dalrevel:DataPath=" + DataPath, .. settings]);
    }

    public static async Task<DalrevelServer> StartAsync(bool signIn = true, params string[] settings)
    {
        var server = new DalrevelServer(settings);
        await WaitUntilUp(server.Http);
        // Tests rely on this first admin being Ann with PIN 1234.
        if (signIn) server.Token = (string)(await server.Send("POST", "/api/auth/bootstrap", new { name = "Ann", pin = "1234" })).Body!["token"]!;
        return server;
    }

    /// <summary>
    /// Sends with the admin's token unless another is given; "" sends none.
    /// </summary>
    public async Task<Reply> Send(string method, string path, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = body is null ? null : JsonContent.Create(body) };
        // A null token falls back to Token. An empty string, whether passed in or left in Token,
        // sends no header.
        if ((token ?? Token) is { Length: > 0 } bearer) request.Headers.Authorization = new("Bearer", bearer);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Only bodies starting with { or [ are parsed, so a 204 reply or an HTML page leaves Body
        // null.
        return new Reply(response.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JsonNode.Parse(text) : null);
    }

    public async Task<int> AddAsset(string name) => (int)(await Send("POST", "/api/assets", new { name })).Body!["id"]!;

    public async Task<JsonNode> AddSchedule(int assetId, DateOnly due, params string[] checklist) =>
        (await Send("POST", "/api/maintenance/schedules", new { assetId, name = "Service", frequencyType = "Weekly", frequencyValue = 1, nextDueDate = due, checklistItems = checklist.Select(text => new { text }) })).Body!;

    public static Process Run(string program, int port, string[] settings)
    {
        // Single throws unless exactly one entry has the program's name as its key.
        var dll = typeof(DalrevelServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == program).Value!;
        return Process.Start("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}", "--Logging:LogLevel:Default=Warning", .. settings])!;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener is stopped so that the child process can bind the same port.
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Any HTTP answer means the program is listening.
    /// </summary>
    public static async Task WaitUntilUp(HttpClient http)
    {
        // Retries every 100 ms. Once tries reaches 300, about 30 seconds, the filter stops
        // matching and the connection error reaches the caller.
        for (var tries = 0; ; tries++)
        {
            try { (await http.GetAsync("/api/health")).Dispose(); return; }
            catch (HttpRequestException) when (tries < 300) { await Task.Delay(100); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting for the process to exit first means the program no longer holds files in the
        // folder that is deleted below.
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        Http.Dispose();
        Directory.Delete(DataPath, recursive: true);
    }
}

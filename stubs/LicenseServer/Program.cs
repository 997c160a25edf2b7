// Stand-in for the licence server that Dalrevel's LicenseService asks to activate and deactivate a
// licence key. The real server can't be had here. This one reads what it is sent and always
// refuses: nothing in it, a setting or the environment makes it accept a key.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/licenses/{action:regex(^(activate|deactivate)$)}", (string action, LicenseRequest input) =>
    string.IsNullOrWhiteSpace(input.LicenseKey) || string.IsNullOrWhiteSpace(input.InstallationId)
        ? Results.BadRequest(new { message = "A licence key and an installation id are required." })
        : Results.Json(new { message = $"The licence server could not {action} key {input.LicenseKey.Trim()} for this installation." }, statusCode: 403));

app.Run();

/// <summary>
/// What LicenseService sends to activate or deactivate a key.
/// </summary>
record LicenseRequest(string? LicenseKey, string? InstallationId);

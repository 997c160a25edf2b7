/*
 * Drives the service only through HTTP and its data folder, with each test in its own process and
 * a fresh empty database, so no test depends on another test's data. Most tests start signed in as
 * the bootstrap admin Ann; the first-run, health and page tests start without signing in. Assets
 * and weekly schedules come from the DalrevelServer helpers, and replies are checked by JSON field
 * name.
 */
using System.Net;
using System.Text.Json.Nodes;
using Xunit;

namespace Dalrevel.Tests;

/// <summary>
/// One test a job, each against its own running service.
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// Read once from the local clock; every due date below is an offset from it.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task StartMakesTheDataFolderAndAnswersHealth()
    {
        // Without signing in, the folder contents checked below come from start-up alone.
        await using var server = await DalrevelServer.StartAsync(signIn: false);
        Assert.Equal("ok", (string?)(await server.Send("GET", "/api/health")).Body!["status"]);
        // Path.Exists accepts files and folders alike, so each name passes whichever kind it is.
        foreach (var name in new[] { "uploads", "backups", "network-host.json", "dalrevel.db" }) Assert.True(Path.Exists(Path.Combine(server.DataPath, name)), name);
    }

    [Fact]
    public async Task ThePageIsServedAtTheRootAndForDeepLinks()
    {
        await using var server = await DalrevelServer.StartAsync(signIn: false);
        // A deep link that is not an API route gets the same HTML page as the root.
        foreach (var path in new[] { "/", "/equipment/5" }) Assert.Contains("<title>Dalrevel</title>", await server.Http.GetStringAsync(path));
    }

    [Fact]
    public async Task FirstRunSetsUpTheFirstAdminOnce()
    {
        await using var server = await DalrevelServer.StartAsync(signIn: false);
        // Before any bootstrap, the status reports that setup is still needed.
        Assert.True((bool)(await server.Send("GET", "/api/auth/status")).Body!["setupRequired"]!);
        // A blank name and a PIN containing a letter are both refused without creating an admin,
        // so the valid call below still succeeds.
        Assert.Equal("Admin name is required.", (await server.Send("POST", "/api/auth/bootstrap", new { name = " ", pin = "1234" })).Message);
        Assert.Equal("PIN must be 4 to 8 digits.", (await server.Send("POST", "/api/auth/bootstrap", new { name = "Ann", pin = "12a4" })).Message);
        // The padded name checks trimming. Its token is passed explicitly because server.Token is
        // empty when sign-in was skipped.
        var setup = await server.Send("POST", "/api/auth/bootstrap", new { name = " Ann ", pin = "1234" });
        Assert.Equal("Admin", (string?)(await server.Send("GET", "/api/auth/me", token: (string)setup.Body!["token"]!)).Body!["role"]);
        Assert.False((bool)(await server.Send("GET", "/api/auth/status")).Body!["setupRequired"]!);
        // A second bootstrap with a new name and PIN conflicts, so only one first admin can be
        // created this way.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Send("POST", "/api/auth/bootstrap", new { name = "Bob", pin = "5678" })).Status);
    }

    [Fact]
    public async Task SignInWithAPinSignOutAndTheLoginLimit()
    {
        await using var server = await DalrevelServer.StartAsync();
        // An empty token sends no Authorization header.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send("GET", "/api/dashboard", token: "")).Status);
        Assert.Equal("Incorrect PIN.", (await server.Send("POST", "/api/auth/login", new { pin = "9999" })).Message);
        // A two-digit PIN gets the same reply as a wrong PIN rather than a format error.
        Assert.Equal("Incorrect PIN.", (await server.Send("POST", "/api/auth/login", new { pin = "12" })).Message);
        var token = (string)(await server.Send("POST", "/api/auth/login", new { pin = "1234" })).Body!["token"]!;
        Assert.Equal("Ann", (string?)(await server.Send("GET", "/api/auth/me", token: token)).Body!["name"]);
        // After logout the same token is refused, so its session no longer resolves to a user.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Send("POST", "/api/auth/logout", token: token)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send("GET", "/api/auth/me", token: token)).Status);
        // attempt counts every login call in this test. The three calls above are 1 to 3, so the
        // loop makes calls 4 to 10, all with a wrong PIN, and the eleventh call is refused with
        // 503 even though its PIN is correct.
        for (var attempt = 4; attempt <= 10; attempt++) Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send("POST", "/api/auth/login", new { pin = "9999" })).Status);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await server.Send("POST", "/api/auth/login", new { pin = "1234" })).Status);
    }

    [Fact]
    public async Task AdminsManageUsers()
    {
        await using var server = await DalrevelServer.StartAsync();
        // Ann's PIN 1234 is already taken.
        Assert.Equal("That PIN is already in use. Choose a different PIN.", (await server.Send("POST", "/api/admin/users", new { name = "Bob", pin = "1234" })).Message);
        var bob = (int)(await server.Send("POST", "/api/admin/users", new { name = "Bob", pin = "5678" })).Body!["id"]!;
        var bobToken = (string)(await server.Send("POST", "/api/auth/login", new { pin = "5678" })).Body!["token"]!;
        // Bob's token is valid but is not an admin's, so the route answers 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Send("GET", "/api/admin/users", token: bobToken)).Status);
        // User 1 is Ann, the only admin, so demoting her is refused.
        Assert.Equal("Dalrevel must have at least one active admin.", (await server.Send("PUT", "/api/admin/users/1", new { name = "Ann", role = "Technician", isActive = true })).Message);
        // The new PIN ends Bob's existing session, as the next check shows.
        await server.Send("PUT", $"/api/admin/users/{bob}", new { name = "Robert", role = "Technician", isActive = true, pin = "4321" });
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send("GET", "/api/auth/me", token: bobToken)).Status);
        bobToken = (string)(await server.Send("POST", "/api/auth/login", new { pin = "4321" })).Body!["token"]!;
        // Deactivation ends the fresh session and also blocks new logins with his PIN.
        await server.Send("PUT", $"/api/admin/users/{bob}", new { name = "Robert", role = "Technician", isActive = false });
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send("GET", "/api/auth/me", token: bobToken)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send("POST", "/api/auth/login", new { pin = "4321" })).Status);
        // Inactive users stay in the list; Robert appears after Ann under his new name.
        Assert.Equal("Ann,Robert", string.Join(",", (await server.Send("GET", "/api/admin/users")).Body!.AsArray().Select(x => (string?)x!["name"])));
    }

    [Fact]
    public async Task NetworkAccessRebindsTheListener()
    {
        await using var server = await DalrevelServer.StartAsync();
        // While Kestrel rebinds, the port is briefly closed.
        async Task<bool?> Enabled() { try { return (bool)(await server.Send("GET", "/api/network")).Body!["enabled"]!; } catch (HttpRequestException) { return null; } }
        Assert.False(await Enabled());
        foreach (var enabled in new[] { true, false })
        {
            await server.Send("POST", "/api/network", new { enabled });
            // The host file is checked straight after the POST, before waiting for the listener.
            Assert.Contains(enabled ? "0.0.0.0" : "127.0.0.1", File.ReadAllText(Path.Combine(server.DataPath, "network-host.json")));
            // Polls up to 50 times at 100 ms, about 5 seconds, for the listener to report the new
            // value.
            for (var tries = 0; tries < 50 && await Enabled() != enabled; tries++) await Task.Delay(100);
            Assert.Equal(enabled, await Enabled());
        }
    }

    [Fact]
    public async Task LicenceIsRefusedByTheLicenceServerAndTheTrialLimitHolds()
    {
        var port = DalrevelServer.FreePort();
        using var licenseServer = DalrevelServer.Run("LicenseServer", port, []);
        // The finally block kills the licence server even when an assertion throws.
        try
        {
            // The licence server is polled until it is up before Dalrevel starts with its URL.
            await DalrevelServer.WaitUntilUp(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") });
            await using var server = await DalrevelServer.StartAsync(true, $"--Dalrevel:LicenseServerUrl=http://127.0.0.1:{port}");
            var licence = (await server.Send("GET", "/api/license")).Body!;
            Assert.False((bool)licence["licensed"]!);
            // The id shown over HTTP is the one written to license.json on first start.
            Assert.Equal((string?)licence["installationId"], (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(server.DataPath, "license.json")))!["InstallationId"]);
            // A blank key is refused before any call to the licence server.
            Assert.Equal("Enter a licence key.", (await server.Send("POST", "/api/license/activate", new { licenseKey = " " })).Message);
            var activation = await server.Send("POST", "/api/license/activate", new { licenseKey = "ABCD-1234" });
            // The licence server answers 403 with a message naming the action and key; Dalrevel is
            // expected to relay that message with status 400.
            Assert.Equal((HttpStatusCode.BadRequest, "The licence server could not activate key ABCD-1234 for this installation."), (activation.Status, activation.Message));
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send("POST", "/api/license/deactivate", new { licenseKey = "ABCD-1234" })).Status);
            // Both refusals leave the plan at Trial.
            Assert.Equal("Trial", (string?)(await server.Send("GET", "/api/license")).Body!["plan"]);
            // Ten active assets fill the trial, so the eleventh is refused with code
            // TRIAL_EQUIPMENT_LIMIT.
            for (var i = 0; i < 10; i++) await server.AddAsset("Item");
            Assert.Equal("TRIAL_EQUIPMENT_LIMIT", (string?)(await server.Send("POST", "/api/assets", new { name = "Eleventh" })).Body!["code"]);
            // Asset 1 is the first Item. Deleting it only deactivates it, yet it frees a place, so
            // the limit counts active equipment only.
            await server.Send("DELETE", "/api/assets/1");
            Assert.Equal(HttpStatusCode.Created, (await server.Send("POST", "/api/assets", new { name = "Eleventh" })).Status);
        }
        finally { licenseServer.Kill(); }
    }

    [Fact]
    public async Task DashboardCountsAndLists()
    {
        await using var server = await DalrevelServer.StartAsync();
        var asset = await server.AddAsset("Lathe");
        await server.AddSchedule(asset, Today.AddDays(-1));
        await server.AddSchedule(asset, Today);
        await server.AddSchedule(asset, Today.AddDays(3));
        await server.Send("POST", "/api/faults", new { assetId = asset, title = "Smoke", severity = "Critical" });
        var dashboard = (await server.Send("GET", "/api/dashboard")).Body!;
        // Each key is read as a count: lists by their Count and numbers as they are. The three
        // schedules fall one each into overdue (-1 day), dueToday (0) and dueThisWeek (+3 days),
        // and upcomingMaintenance holds all three. The single Critical fault counts in both
        // openFaults and openCriticalFaults.
        Assert.Equal([1, 1, 1, 1, 1, 3, 1], new[] { "activeAssets", "overdue", "dueToday", "dueThisWeek", "openFaults", "upcomingMaintenance", "openCriticalFaults" }.Select(key => dashboard[key] is JsonArray list ? list.Count : (int)dashboard[key]!));
    }

    [Fact]
    public async Task EquipmentIsAddedNumberedEditedAndDeactivated()
    {
        await using var server = await DalrevelServer.StartAsync();
        Assert.Equal("Equipment name is required.", (await server.Send("POST", "/api/assets", new { name = "" })).Message);
        // With EQ-002 taken by hand, the next automatic number is expected to be EQ-003, not
        // EQ-001.
        await server.Send("POST", "/api/assets", new { name = "Drill", assetNumber = "EQ-002" });
        // The padded name is expected back as Lathe.
        var lathe = await server.AddAsset(" Lathe ");
        await server.AddSchedule(lathe, Today.AddDays(5));
        // This fault is reported with no severity, yet it still counts as open below.
        await server.Send("POST", "/api/faults", new { assetId = lathe, title = "Noisy" });
        var item = (await server.Send("GET", $"/api/assets/{lathe}")).Body!;
        Assert.Equal(("EQ-003", "Lathe", 1, 1), ((string?)item["asset"]!["assetNumber"], (string?)item["asset"]!["name"], item["schedules"]!.AsArray().Count, item["faults"]!.AsArray().Count));
        var listed = (await server.Send("GET", "/api/assets")).Body!.AsArray().Single(x => (int)x!["asset"]!["id"]! == lathe)!;
        // nextMaintenance is the schedule's due date in yyyy-MM-dd form.
        Assert.Equal((Today.AddDays(5).ToString("yyyy-MM-dd"), 1), ((string?)listed["nextMaintenance"], (int)listed["openFaults"]!));
        Assert.Equal("Big lathe", (string?)(await server.Send("PUT", $"/api/assets/{lathe}", new { name = "Big lathe", isActive = true })).Body!["name"]);
        // DELETE answers 204, yet the asset can still be fetched afterwards, now inactive.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Send("DELETE", $"/api/assets/{lathe}")).Status);
        Assert.False((bool)(await server.Send("GET", $"/api/assets/{lathe}")).Body!["asset"]!["isActive"]!);
    }

    [Fact]
    public async Task SchedulesAreAddedAndEditedWithTheirChecklists()
    {
        await using var server = await DalrevelServer.StartAsync();
        var asset = await server.AddAsset("Lathe");
        // A frequency of 0 is below the allowed range of 1 to 365, so creation is refused.
        Assert.Equal("Enter a schedule name and a frequency between 1 and 365.", (await server.Send("POST", "/api/maintenance/schedules", new { assetId = asset, name = "Oil", frequencyValue = 0 })).Message);
        // The blank item is dropped and sort orders count only the kept items: Drain is 0 and
        // Refill is 1, not 2.
        var schedule = await server.AddSchedule(asset, Today, "Drain", " ", "Refill");
        Assert.Equal("Drain:0,Refill:1", string.Join(",", schedule["checklistItems"]!.AsArray().Select(x => $"{x!["text"]}:{x["sortOrder"]}")));
        // The PUT replaces the whole checklist, so only Check level remains.
        var edited = (await server.Send("PUT", $"/api/maintenance/schedules/{schedule["id"]}", new { assetId = asset, name = "Oil change", frequencyType = "Monthly", frequencyValue = 2, nextDueDate = Today, isActive = true, checklistItems = new[] { new { text = "Check level" } } })).Body!;
        Assert.Equal(("Oil change", "Check level"), ((string?)edited["name"], (string?)edited["checklistItems"]![0]!["text"]));
        // Single proves this is the only schedule; the list embeds its asset and its checklist.
        var listed = (await server.Send("GET", "/api/maintenance")).Body!.AsArray().Single()!;
        Assert.Equal(("Lathe", 1), ((string?)listed["asset"]!["name"], listed["checklistItems"]!.AsArray().Count));
    }

    [Fact]
    public async Task CompletingMaintenanceRecordsOutcomesOpensFaultsAndAdvancesTheDueDate()
    {
        await using var server = await DalrevelServer.StartAsync();
        var asset = await server.AddAsset("Lathe");
        // A weekly schedule with value 1, due 15 days ago.
        var schedule = await server.AddSchedule(asset, Today.AddDays(-15), "Drain", "Refill");
        var (drain, refill) = ((int)schedule["checklistItems"]![0]!["id"]!, (int)schedule["checklistItems"]![1]!["id"]!);
        var path = $"/api/maintenance/schedules/{schedule["id"]}/complete";
        // Only Drain is ticked and no results are sent, so Refill has no outcome.
        Assert.Equal("Record an outcome for every checklist item.", (await server.Send("POST", path, new { notes = "", timeSpentMinutes = 5, checkedChecklistItemIds = new[] { drain } })).Message);
        // Drain appears twice, which is a duplicate even though every item is covered.
        Assert.Equal("Submit each checklist item once, using only items from this schedule.", (await server.Send("POST", path, new { notes = "", timeSpentMinutes = 5, checkedChecklistItemIds = new[] { drain, drain, refill } })).Message);
        // Once checklistResults are sent, a ProblemFound whose reason is blank after trimming is
        // refused.
        Assert.Equal("Explain every problem found or check that could not be completed.", (await server.Send("POST", path, new { notes = "", timeSpentMinutes = 5, checkedChecklistItemIds = Array.Empty<int>(), checklistResults = new object[] { new { checklistItemId = drain, outcome = "Passed" }, new { checklistItemId = refill, outcome = "ProblemFound", reason = " " } } })).Message);
        // Refill could not be checked: its reason is trimmed to No oil and it raises a High fault.
        var done = (await server.Send("POST", path, new { notes = "Done", timeSpentMinutes = 20, checkedChecklistItemIds = Array.Empty<int>(), checklistResults = new object[] { new { checklistItemId = drain, outcome = "Passed" }, new { checklistItemId = refill, outcome = "UnableToCheck", reason = " No oil ", severity = "High" } } })).Body!;
        // The due date steps forward a week at a time from the old date, -15, -8, -1, then +6, and
        // stops at the first step after today, so the result is six days away, not seven.
        Assert.Equal(Today.AddDays(6).ToString("yyyy-MM-dd"), (string?)done["schedule"]!["nextDueDate"]);
        var snapshot = JsonNode.Parse((string)done["record"]!["checklistSnapshotJson"]!)!.AsArray();
        // The snapshot uses the record's own PascalCase property names, Text, IsChecked and
        // Reason. An UnableToCheck item is stored as not checked.
        Assert.Equal("Refill:false:No oil", $"{snapshot[1]!["Text"]}:{snapshot[1]!["IsChecked"]}:{snapshot[1]!["Reason"]}");
        var fault = (await server.Send("GET", "/api/faults")).Body!.AsArray().Single()!;
        // The fault is titled after the outcome and the item, and is reported by the signed-in
        // user.
        Assert.Equal(("Unable to check: Refill", "High", "Ann"), ((string?)fault["title"], (string?)fault["severity"], (string?)fault["reportedBy"]));
    }

    [Fact]
    public async Task FaultsAreReportedUpdatedAndResolved()
    {
        await using var server = await DalrevelServer.StartAsync();
        var asset = await server.AddAsset("Lathe");
        // A blank title gets the same message as unusable equipment.
        Assert.Equal("Enter a fault title and choose active equipment.", (await server.Send("POST", "/api/faults", new { assetId = asset, title = " " })).Message);
        var fault = (await server.Send("POST", "/api/faults", new { assetId = asset, title = "Leak", severity = "Low", reportedBy = "Someone", resolutionNotes = "x" })).Body!;
        // The reportedBy and resolutionNotes sent on creation are ignored: the reporter is the
        // signed-in user and the notes start empty.
        Assert.Equal(("Ann", ""), ((string?)fault["reportedBy"], (string?)fault["resolutionNotes"]));
        var path = $"/api/faults/{fault["id"]}";
        // An open fault can be edited, here from Low to High severity.
        Assert.Equal("High", (string?)(await server.Send("PUT", path, new { assetId = asset, title = "Leak", severity = "High", status = "Open" })).Body!["severity"]);
        var resolved = (await server.Send("PUT", path, new { assetId = asset, title = "Leak", severity = "High", status = "Resolved", resolutionNotes = "New seal" })).Body!;
        // Although no request set assignedTo, it is expected to be Ann after resolving, and
        // resolvedAt is filled in.
        Assert.Equal(("Ann", "Ann", true), ((string?)resolved["assignedTo"], (string?)resolved["reportedBy"], resolved["resolvedAt"] is not null));
        // Reopening the fault clears resolvedAt.
        Assert.Null((await server.Send("PUT", path, new { assetId = asset, title = "Leak", status = "Open" })).Body!["resolvedAt"]);
    }

    [Fact]
    public async Task HistoryShowsTheTimelineForAllAndForOneItem()
    {
        await using var server = await DalrevelServer.StartAsync();
        var lathe = await server.AddAsset("Lathe");
        var drill = await server.AddAsset("Drill");
        var schedule = await server.AddSchedule(lathe, Today, "Drain");
        // Ticking every item by id, without checklistResults, is enough to complete the
        // maintenance.
        await server.Send("POST", $"/api/maintenance/schedules/{schedule["id"]}/complete", new { notes = "Done", timeSpentMinutes = 5, checkedChecklistItemIds = new[] { (int)schedule["checklistItems"]![0]!["id"]! } });
        var fault = (await server.Send("POST", "/api/faults", new { assetId = drill, title = "Blunt" })).Body!;
        await server.Send("PUT", $"/api/faults/{fault["id"]}", new { assetId = drill, title = "Blunt", status = "Resolved" });
        // The history is newest first: the resolution came last, then the report, then the
        // maintenance.
        Assert.Equal("fault-resolved,fault-reported,maintenance-completed", string.Join(",", (await server.Send("GET", "/api/history")).Body!.AsArray().Select(x => (string?)x!["kind"])));
        // The lathe's history leaves out the drill's fault events.
        Assert.Equal("Maintenance completed", (string?)(await server.Send("GET", $"/api/assets/{lathe}/history")).Body!.AsArray().Single()!["title"]);
    }

    [Fact]
    public async Task DemoDataIsSeededWhenAsked()
    {
        // Bootstrap still succeeds on a seeded database; otherwise StartAsync would throw when it
        // reads the token.
        await using var server = await DalrevelServer.StartAsync(true, "--Dalrevel:SeedDemoData=true");
        var schedules = (await server.Send("GET", "/api/maintenance")).Body!.AsArray();
        // The active count is checked against the range 1 to 10 rather than an exact number.
        Assert.InRange((int)(await server.Send("GET", "/api/license")).Body!["activeAssetCount"]!, 1, 10);
        // Every seeded schedule carries at least one checklist item.
        Assert.All(schedules, x => Assert.NotEmpty(x!["checklistItems"]!.AsArray()));
    }
}

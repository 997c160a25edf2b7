/*
 * Hosts a local web API and its static front end as a Windows service, keeping equipment,
 * maintenance schedules, faults, users and sessions in a SQLite file under a data folder. Every
 * /api request except a few public ones passes a middleware that resolves the signed-in user
 * through LocalAuth and stores it in HttpContext.Items, where endpoints read it for admin checks
 * and for names stamped on faults and records. Network exposure is switched by rewriting a JSON
 * file that Kestrel's endpoint configuration watches. Unlicensed installs are held to 10 active
 * assets. Completing a schedule validates checklist outcomes, opens faults for failed items,
 * stores a snapshot record and moves the due date past today.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Dalrevel.Api;
using Dalrevel.Api.Services;

internal class Program
{
    /// <summary>
    /// Builds the host, seeds the database, then maps each endpoint as a closure over local state:
    /// the data path, network file and port, licence service and lock. It then blocks in app.Run.
    /// WriteNetworkSettings is a local function declared after Run, yet it can be called at startup
    /// because local functions are usable anywhere in their scope. Its captured networkConfigPath
    /// and networkPort are already assigned by the time it is first called.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // Setting the content root to the executable's folder makes static files and settings
        // resolve there, not against the process working directory, which for a service is not the
        // install folder.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddWindowsService(options => options.ServiceName = "Dalrevel");
        // With no urls setting, the server listens on loopback port 47831 only.
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:47831");
        // A configured relative path is made absolute against the current directory. Without one,
        // a subfolder of the machine-wide application data folder is used.
        var dataPath = Path.GetFullPath(builder.Configuration["Dalrevel:DataPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenlaNex", "Dalrevel"));
        Directory.CreateDirectory(dataPath);
        Directory.CreateDirectory(Path.Combine(dataPath, "uploads"));
        Directory.CreateDirectory(Path.Combine(dataPath, "backups"));
        var networkConfigPath = Path.Combine(dataPath, "network-host.json");
        var configuredUrls = builder.Configuration["urls"] ?? "http://127.0.0.1:47831";
        if (!Uri.TryCreate(configuredUrls.Split(';')[0].Replace("*", "0.0.0.0").Replace("+", "0.0.0.0"), UriKind.Absolute, out var configuredUri)) throw new InvalidOperationException("Dalrevel requires a valid listening URL.");
        var networkPort = configuredUri.Port;
        // On first run the file is seeded from whether the configured host was a wildcard. After
        // that the file decides the bind address, and the urls setting only supplies the port.
        if (!File.Exists(networkConfigPath)) WriteNetworkSettings(configuredUri.Host is "0.0.0.0" or "[::]" or "::");
        // The file must exist here because optional is false; the line above guarantees that.
        var networkConfiguration = new ConfigurationBuilder().AddJsonFile(networkConfigPath, optional: false, reloadOnChange: true).Build();
        // With reloadOnChange, Kestrel rebinds its endpoints whenever the Kestrel section changes,
        // which is how POST /api/network takes effect without a restart.
        builder.WebHost.ConfigureKestrel(options => options.Configure(networkConfiguration.GetSection("Kestrel"), reloadOnChange: true));
        // A single-slot semaphore makes concurrent network changes write and reload one at a time,
        // so two requests never share the temporary file.
        var networkChangeLock = new SemaphoreSlim(1, 1);
        builder.Services.AddDbContext<DalrevelDbContext>(options => options.UseSqlite("Data Source=" + Path.Combine(dataPath, "dalrevel.db")));
        // Enums are written as their names in JSON, and names are accepted on input, for example a
        // Role of "Admin".
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        // A named fixed-window policy, applied only to the login endpoint: 10 attempts per minute.
        // A queue limit of 0 rejects the 11th attempt at once instead of delaying it.
        builder.Services.AddRateLimiter(options => options.AddFixedWindowLimiter("pin-login", limiter =>
        {
            limiter.PermitLimit = 10;
            limiter.Window = TimeSpan.FromMinutes(1);
            limiter.QueueLimit = 0;
            limiter.AutoReplenishment = true;
        }));
        // Both upgrade values are echoed to clients in the licence response and in the 402 reply
        // from the asset limit.
        var upgradeUrl = builder.Configuration["Dalrevel:UpgradeUrl"] ?? "https://buy.stripe.com/PAYMENT_LINK_ID";
        var upgradePrice = builder.Configuration["Dalrevel:UpgradePrice"] ?? "£79";
        // Created outside dependency injection, so the single instance is captured directly by the
        // licence endpoints and by EnforceAssetLimit.
        var licenceService = new LicenseService(dataPath, builder.Configuration["Dalrevel:LicenseServerUrl"] ?? "https://license.renlanex.com", builder.Configuration, builder.Environment.IsDevelopment());

        var app = builder.Build();
        // UseDefaultFiles only rewrites "/" to index.html, so it must come before UseStaticFiles,
        // which serves the rewritten path.
        app.UseRateLimiter();
        app.UseDefaultFiles();
        app.UseStaticFiles();

        // DbContext is registered as scoped, so seeding needs its own scope outside a request.
        // Demo data is seeded only when the setting is true.
        using (var scope = app.Services.CreateScope())
        {
            var seedDemoData = builder.Configuration.GetValue("Dalrevel:SeedDemoData", false);
            await SeedData.Initialise(scope.ServiceProvider.GetRequiredService<DalrevelDbContext>(), seedDemoData);
        }

        // Items holds a user only on routes that passed the auth middleware. On public routes this
        // cast yields null, and callers that dereference it would throw.
        static AppUser CurrentUser(HttpContext context) => (AppUser)context.Items["DalrevelUser"]!;
        static bool IsAdmin(HttpContext context) => CurrentUser(context).Role == UserRole.Admin;
        static IResult Forbidden() => Results.Json(new { message = "Admin access is required." }, statusCode: 403);
        // Only active assets count toward the trial limit, so deactivating an asset frees a slot.
        static async Task<int> ActiveAssetCount(DalrevelDbContext db) => await db.Assets.CountAsync(x => x.IsActive);
        // Starts at the total asset count plus one, inactive assets included, and steps upward
        // until an unused number is found. For example, with EQ-001, EQ-002 and EQ-004 stored, it
        // tries EQ-004, which is taken, then returns EQ-005. The 000 format pads to three digits,
        // and past 999 it simply grows, as in EQ-1000.
        static async Task<string> NextAssetNumber(DalrevelDbContext db)
        {
            var next = await db.Assets.CountAsync() + 1;
            string candidate;
            do { candidate = $"EQ-{next:000}"; next++; } while (await db.Assets.AnyAsync(x => x.AssetNumber == candidate));
            return candidate;
        }

        var publicApiPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "/api/health", "/api/auth/status", "/api/auth/bootstrap", "/api/auth/login" };
        // Paths outside /api, such as static files, pass through unauthenticated. Public paths
        // match exactly, ignoring case. Every other /api route can rely on Items["DalrevelUser"]
        // being set.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            if (!path.StartsWith("/api", StringComparison.OrdinalIgnoreCase) || publicApiPaths.Contains(path)) { await next(); return; }
            // This is the request-scoped context, the same instance the endpoint later receives.
            var db = context.RequestServices.GetRequiredService<DalrevelDbContext>();
            var user = await LocalAuth.CurrentUser(context, db);
            // The request ends here with 401 and next is never called, so no endpoint runs for an
            // unknown session.
            if (user is null)
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { message = "Sign in to continue." });
                return;
            }
            context.Items["DalrevelUser"] = user;
            await next();
        });

        // Returns true only while there are no users at all, which tells the front end to show
        // first-time setup.
        app.MapGet("/api/auth/status", async (DalrevelDbContext db) => new { SetupRequired = !await db.AppUsers.AnyAsync() });

        // Public, but only usable while no user exists; once any user is saved it answers 409. The
        // new admin is saved before CreateSession so it has an Id, and the returned token signs
        // the caller in at once.
        app.MapPost("/api/auth/bootstrap", async (BootstrapAdminRequest input, DalrevelDbContext db) =>
        {
            if (await db.AppUsers.AnyAsync()) return Results.Conflict(new { message = "Dalrevel has already been set up." });
            var name = input.Name.Trim();
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { message = "Admin name is required." });
            if (!LocalAuth.IsValidPin(input.Pin)) return Results.BadRequest(new { message = "PIN must be 4 to 8 digits." });
            if (await LocalAuth.PinInUse(db, input.Pin)) return Results.BadRequest(new { message = "That PIN is already in use. Choose a different PIN." });
            // The hash and its salt are stored together on the user; login matches PINs through
            // LocalAuth.
            var (hash, salt) = LocalAuth.HashPin(input.Pin);
            var admin = new AppUser { Name = name, Role = UserRole.Admin, PinHash = hash, PinSalt = salt };
            db.AppUsers.Add(admin);
            await db.SaveChangesAsync();
            var token = await LocalAuth.CreateSession(db, admin);
            return Results.Ok(new { token, user = LocalAuth.PublicUser(admin) });
        });

        // Users sign in with a PIN alone, with no name, which is why create, bootstrap and update
        // all reject a PIN already in use. A malformed PIN and an unknown PIN get the same 401
        // message, so the reply does not show which check failed.
        app.MapPost("/api/auth/login", async (LoginRequest input, DalrevelDbContext db) =>
        {
            if (!LocalAuth.IsValidPin(input.Pin)) return Results.Json(new { message = "Incorrect PIN." }, statusCode: 401);
            var user = await LocalAuth.FindUserByPin(db, input.Pin);
            if (user is null) return Results.Json(new { message = "Incorrect PIN." }, statusCode: 401);
            var token = await LocalAuth.CreateSession(db, user);
            return Results.Ok(new { token, user = LocalAuth.PublicUser(user) });
        }).RequireRateLimiting("pin-login");

        app.MapGet("/api/auth/me", (HttpContext http) => Results.Ok(LocalAuth.PublicUser(CurrentUser(http))));

        // This route is not public, so the middleware has already required a valid session. The
        // raw bearer token is hashed to find the stored session. The endpoint answers 204 whether
        // or not a session was found or removed.
        app.MapPost("/api/auth/logout", async (HttpContext http, DalrevelDbContext db) =>
        {
            var authorization = http.Request.Headers.Authorization.ToString();
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var token = authorization["Bearer ".Length..].Trim();
                var tokenHash = LocalAuth.HashToken(token);
                var session = await db.AuthSessions.FirstOrDefaultAsync(x => x.TokenHash == tokenHash);
                if (session is not null) { db.AuthSessions.Remove(session); await db.SaveChangesAsync(); }
            }
            return Results.NoContent();
        });

        app.MapGet("/api/admin/users", async (HttpContext http, DalrevelDbContext db) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            var users = await db.AppUsers.OrderBy(x => x.Name).ToListAsync();
            return Results.Ok(users.Select(LocalAuth.PublicUser));
        });

        // Any role may be assigned here, including Admin. The Location header points at the new
        // user's Id, which is set by SaveChangesAsync.
        app.MapPost("/api/admin/users", async (HttpContext http, CreateUserRequest input, DalrevelDbContext db) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            var name = input.Name.Trim();
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { message = "Name is required." });
            if (!LocalAuth.IsValidPin(input.Pin)) return Results.BadRequest(new { message = "PIN must be 4 to 8 digits." });
            if (await LocalAuth.PinInUse(db, input.Pin)) return Results.BadRequest(new { message = "That PIN is already in use. Choose a different PIN." });
            var (hash, salt) = LocalAuth.HashPin(input.Pin);
            var user = new AppUser { Name = name, Role = input.Role, PinHash = hash, PinSalt = salt };
            db.AppUsers.Add(user);
            await db.SaveChangesAsync();
            return Results.Created($"/api/admin/users/{user.Id}", LocalAuth.PublicUser(user));
        });

        app.MapPut("/api/admin/users/{id:int}", async (int id, HttpContext http, UpdateUserRequest input, DalrevelDbContext db) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            var user = await db.AppUsers.FindAsync(id);
            if (user is null) return Results.NotFound();
            var name = input.Name.Trim();
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { message = "Name is required." });
            // Blocks demoting or deactivating an admin when no other active admin would remain.
            // For example, with user 1 as the only active admin, a PUT to user 1 with IsActive
            // false returns 400. If user 2 is also an active admin, the same PUT succeeds.
            if (user.Role == UserRole.Admin && (!input.IsActive || input.Role != UserRole.Admin) && !await db.AppUsers.AnyAsync(x => x.Id != id && x.IsActive && x.Role == UserRole.Admin)) return Results.BadRequest(new { message = "Dalrevel must have at least one active admin." });
            // The fields are changed on the tracked entity before the PIN checks. An early return
            // below skips SaveChangesAsync, and the request-scoped context is discarded, so
            // nothing is stored.
            user.Name = name; user.Role = input.Role; user.IsActive = input.IsActive;
            // A blank PIN keeps the existing PIN and sessions.
            if (!string.IsNullOrWhiteSpace(input.Pin))
            {
                if (!LocalAuth.IsValidPin(input.Pin)) return Results.BadRequest(new { message = "PIN must be 4 to 8 digits." });
                // The user's own Id is excluded, so resubmitting their current PIN is not treated
                // as a clash.
                if (await LocalAuth.PinInUse(db, input.Pin, id)) return Results.BadRequest(new { message = "That PIN is already in use. Choose a different PIN." });
                var (hash, salt) = LocalAuth.HashPin(input.Pin);
                user.PinHash = hash; user.PinSalt = salt;
                // A new PIN deletes all of that user's sessions, signing them out on every device,
                // including an admin editing their own account.
                var sessions = await db.AuthSessions.Where(x => x.AppUserId == id).ToListAsync();
                db.AuthSessions.RemoveRange(sessions);
            }
            await db.SaveChangesAsync();
            return Results.Ok(LocalAuth.PublicUser(user));
        });

        app.MapGet("/api/network", (HttpContext http) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            // app.Urls holds the addresses the server is listening on. Wildcards are replaced so
            // each one parses, and entries that still fail to parse are dropped.
            var listeners = app.Urls.Select(url => Uri.TryCreate(url.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0"), UriKind.Absolute, out var uri) ? uri : null).Where(uri => uri is not null).ToList();
            var addresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => new { network = n.Name, address = a.Address }))
                .Where(a => a.address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Where(a => { var bytes = a.address.GetAddressBytes(); return bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || (bytes[0] == 192 && bytes[1] == 168); })
                .SelectMany(a => listeners.Select(uri => new { network = a.network, address = a.address.ToString(), address_url = $"{uri!.Scheme}://{a.address}:{uri.Port}", enabled = uri!.Host is "0.0.0.0" or "[::]" or "::" || uri.Host == a.address.ToString() }))
                .Distinct()
                .ToList();
            // A missing remote address is treated as IPAddress.None, which is not loopback, so
            // currentIsLocalhost is false.
            return Results.Ok(new { server = Environment.MachineName, currentIsLocalhost = System.Net.IPAddress.IsLoopback(http.Connection.RemoteIpAddress ?? System.Net.IPAddress.None), enabled = listeners.Any(uri => uri!.Host is "0.0.0.0" or "[::]" or "::") || addresses.Any(a => a.enabled), addresses });
        });

        app.MapPost("/api/network", async (HttpContext http, NetworkAccessRequest input) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            // Both an admin session and a loopback caller are required, so network exposure can
            // only be changed on the host machine itself.
            if (!System.Net.IPAddress.IsLoopback(http.Connection.RemoteIpAddress ?? System.Net.IPAddress.None)) return Results.Json(new { message = "Change network access from Dalrevel on the main computer using http://127.0.0.1:" + networkPort }, statusCode: 403);
            await networkChangeLock.WaitAsync();
            try
            {
                // The file is written before Reload so the reload reads the new content at once
                // rather than waiting for the file watcher. Kestrel then rebinds through its
                // change token.
                WriteNetworkSettings(input.Enabled);
                networkConfiguration.Reload();
                return Results.Ok(new { enabled = input.Enabled, message = "Network setting saved. The listener is updating." });
            }
            catch (IOException)
            {
                return Results.Json(new { message = "Could not save network settings. Check that the Dalrevel data folder is writable." }, statusCode: 500);
            }
            finally { networkChangeLock.Release(); }
        });

        // Open to any signed-in user. maxActiveAssets is null when licensed. Otherwise
        // canAddAssets compares the active count with 10: 9 allows adding, 10 does not.
        app.MapGet("/api/license", async (DalrevelDbContext db) =>
        {
            var assetCount = await ActiveAssetCount(db);
            var status = licenceService.GetStatus();
            return Results.Ok(new { licensed = status.IsLicensed, plan = status.Plan, installationId = status.InstallationId, customerEmail = status.CustomerEmail, licenseKeyLast4 = status.LicenseKeyLast4, activatedAt = status.ActivatedAt, maxActiveAssets = status.IsLicensed ? null as int? : 10, activeAssetCount = assetCount, canAddAssets = status.IsLicensed || assetCount < 10, purchasesEnabled = builder.Configuration.GetValue("Dalrevel:PurchasesEnabled", false), upgradeUrl, upgradePrice, dataPath });
        });

        // Activation and deactivation share one request type. A failure returns the service's
        // message with 400, and success returns the new status.
        app.MapPost("/api/license/activate", async (HttpContext http, ActivateLocalLicenseRequest input) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            var result = await licenceService.ActivateAsync(input.LicenseKey);
            return result.Success ? Results.Ok(result.Status) : Results.BadRequest(new { message = result.Message });
        });
        app.MapPost("/api/license/deactivate", async (HttpContext http, ActivateLocalLicenseRequest input) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            var result = await licenceService.DeactivateAsync(input.LicenseKey);
            return result.Success ? Results.Ok(result.Status) : Results.BadRequest(new { message = result.Message });
        });

        // A null result means the caller may go on; otherwise the caller returns this reply
        // directly. A licensed install skips the count query. Unlicensed, with 10 or more active
        // assets, the reply is 402 with code TRIAL_EQUIPMENT_LIMIT.
        async Task<IResult?> EnforceAssetLimit(DalrevelDbContext db)
        {
            if (licenceService.IsLicensed()) return null;
            var count = await ActiveAssetCount(db);
            return count >= 10
                ? Results.Json(new { message = $"The Dalrevel trial supports up to {10} active equipment items.", code = "TRIAL_EQUIPMENT_LIMIT", limit = 10, upgradeUrl, upgradePrice, dataPath }, statusCode: 402)
                : null;
        }

        app.MapGet("/api/dashboard", async (DalrevelDbContext db) =>
        {
            // Uses the server's local date, not UTC.
            var today = DateOnly.FromDateTime(DateTime.Today);
            var week = today.AddDays(7);
            // A DbContext runs one query at a time, so these initializer awaits run one after
            // another. DueThisWeek covers the next seven days after today. For example, if today
            // is day 10, due dates on days 11 to 17 count and day 18 does not. UpcomingMaintenance
            // uses only the upper bound, so it also includes overdue and today's items.
            return new
            {
                ActiveAssets = await db.Assets.CountAsync(x => x.IsActive),
                Overdue = await db.MaintenanceSchedules.CountAsync(x => x.IsActive && x.NextDueDate < today),
                DueToday = await db.MaintenanceSchedules.CountAsync(x => x.IsActive && x.NextDueDate == today),
                DueThisWeek = await db.MaintenanceSchedules.CountAsync(x => x.IsActive && x.NextDueDate > today && x.NextDueDate <= week),
                OpenFaults = await db.Faults.CountAsync(x => x.Status != FaultStatus.Resolved),
                UpcomingMaintenance = await db.MaintenanceSchedules.Include(x => x.Asset).Where(x => x.IsActive && x.NextDueDate <= week).OrderBy(x => x.NextDueDate).ToListAsync(),
                OpenCriticalFaults = await db.Faults.Include(x => x.Asset).Where(x => x.Status != FaultStatus.Resolved && (x.Severity == FaultSeverity.High || x.Severity == FaultSeverity.Critical)).ToListAsync()
            };
        });

        // The per-asset subqueries are translated into the single SQL query. The cast to a
        // nullable date makes nextMaintenance null for an asset with no active schedules. Inactive
        // assets are listed too.
        app.MapGet("/api/assets", async (DalrevelDbContext db) => await db.Assets.Select(a => new
        {
            asset = a,
            nextMaintenance = db.MaintenanceSchedules.Where(s => s.AssetId == a.Id && s.IsActive).Min(s => (DateOnly?)s.NextDueDate),
            openFaults = db.Faults.Count(f => f.AssetId == a.Id && f.Status != FaultStatus.Resolved)
        }).ToListAsync());

        // Returns all of the asset's schedules, active or not, with their checklist items, but
        // only its unresolved faults.
        app.MapGet("/api/assets/{id:int}", async (int id, DalrevelDbContext db) => await db.Assets.FindAsync(id) is { } asset ? Results.Ok(new { asset, schedules = await db.MaintenanceSchedules.Include(s => s.ChecklistItems).Where(s => s.AssetId == id).ToListAsync(), faults = await db.Faults.Where(f => f.AssetId == id && f.Status != FaultStatus.Resolved).ToListAsync() }) : Results.NotFound());

        // Checks run in order: admin, then trial limit, then name. Id is forced to 0 so the
        // database assigns the key. A blank AssetNumber is generated by NextAssetNumber, and both
        // timestamps use the current UTC time.
        app.MapPost("/api/assets", async (HttpContext http, Asset asset, DalrevelDbContext db) => { if (!IsAdmin(http)) return Forbidden(); var limit = await EnforceAssetLimit(db); if (limit is not null) return limit; if (string.IsNullOrWhiteSpace(asset.Name)) return Results.BadRequest(new { message = "Equipment name is required." }); asset.Id = 0; asset.Name = asset.Name.Trim(); asset.AssetNumber = string.IsNullOrWhiteSpace(asset.AssetNumber) ? await NextAssetNumber(db) : asset.AssetNumber.Trim(); asset.CreatedAt = asset.UpdatedAt = DateTime.UtcNow; db.Add(asset); await db.SaveChangesAsync(); return Results.Created($"/api/assets/{asset.Id}", asset); });
        // The limit applies only when an inactive asset is reactivated. SetValues copies every
        // scalar from the body, so a field left out of the body takes its default. Name and
        // AssetNumber fall back to the stored values when blank, and CreatedAt is kept from the
        // stored row.
        app.MapPut("/api/assets/{id:int}", async (int id, HttpContext http, Asset input, DalrevelDbContext db) => { if (!IsAdmin(http)) return Forbidden(); var asset = await db.Assets.FindAsync(id); if (asset is null) return Results.NotFound(); if (!asset.IsActive && input.IsActive) { var limit = await EnforceAssetLimit(db); if (limit is not null) return limit; } input.Id = id; input.Name = string.IsNullOrWhiteSpace(input.Name) ? asset.Name : input.Name.Trim(); input.AssetNumber = string.IsNullOrWhiteSpace(input.AssetNumber) ? asset.AssetNumber : input.AssetNumber.Trim(); input.CreatedAt = asset.CreatedAt; input.UpdatedAt = DateTime.UtcNow; db.Entry(asset).CurrentValues.SetValues(input); await db.SaveChangesAsync(); return Results.Ok(asset); });
        // Deletion only deactivates the asset. Its schedules, faults and records stay in the
        // database.
        app.MapDelete("/api/assets/{id:int}", async (int id, HttpContext http, DalrevelDbContext db) => { if (!IsAdmin(http)) return Forbidden(); var asset = await db.Assets.FindAsync(id); if (asset is null) return Results.NotFound(); asset.IsActive = false; asset.UpdatedAt = DateTime.UtcNow; await db.SaveChangesAsync(); return Results.NoContent(); });

        app.MapGet("/api/maintenance", async (DalrevelDbContext db) => await db.MaintenanceSchedules.Include(x => x.Asset).Include(x => x.ChecklistItems).OrderBy(x => x.NextDueDate).ToListAsync());

        // Asset is cleared so EF does not try to insert or attach an asset object sent with the
        // body. Checklist items are rebuilt as new objects, so client-sent ids are ignored. Blank
        // items are dropped and SortOrder is renumbered from 0 in posted order, so ["Oil", "",
        // "Belt"] becomes Oil 0 and Belt 1.
        app.MapPost("/api/maintenance/schedules", async (HttpContext http, MaintenanceSchedule schedule, DalrevelDbContext db) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            if (schedule.FrequencyValue is < 1 or > 365 || string.IsNullOrWhiteSpace(schedule.Name)) return Results.BadRequest(new { message = "Enter a schedule name and a frequency between 1 and 365." });
            if (!await db.Assets.AnyAsync(x => x.Id == schedule.AssetId && x.IsActive)) return Results.BadRequest(new { message = "Choose active equipment for this schedule." });
            schedule.Id = 0; schedule.Asset = null;
            schedule.ChecklistItems = schedule.ChecklistItems
                .Where(x => !string.IsNullOrWhiteSpace(x.Text))
                .Select((x, index) => new MaintenanceChecklistItem { Text = x.Text.Trim(), SortOrder = index })
                .ToList();
            db.Add(schedule); await db.SaveChangesAsync();
            return Results.Created($"/api/maintenance/schedules/{schedule.Id}", schedule);
        });

        app.MapPut("/api/maintenance/schedules/{id:int}", async (int id, HttpContext http, MaintenanceSchedule input, DalrevelDbContext db) =>
        {
            if (!IsAdmin(http)) return Forbidden();
            if (input.FrequencyValue is < 1 or > 365 || string.IsNullOrWhiteSpace(input.Name)) return Results.BadRequest(new { message = "Enter a schedule name and a frequency between 1 and 365." });
            var schedule = await db.MaintenanceSchedules
                .Include(x => x.ChecklistItems)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (schedule is null) return Results.NotFound();
            // The active-asset check runs only when the asset changes, so a schedule may keep an
            // asset that was later deactivated.
            if (input.AssetId != schedule.AssetId && !await db.Assets.AnyAsync(x => x.Id == input.AssetId && x.IsActive)) return Results.BadRequest(new { message = "Choose active equipment for this schedule." });
            var checklistItems = input.ChecklistItems
                .Where(x => !string.IsNullOrWhiteSpace(x.Text))
                .Select((x, index) => new MaintenanceChecklistItem
                {
                    MaintenanceScheduleId = id,
                    Text = x.Text.Trim(),
                    SortOrder = index
                })
                .ToList();
            input.Id = id; input.Asset = null;
            db.Entry(schedule).CurrentValues.SetValues(input);
            // The checklist is replaced wholesale, so every item gets a new Id. A completion that
            // sends ids read before this update then fails the matching check with 400.
            db.MaintenanceChecklistItems.RemoveRange(schedule.ChecklistItems);
            schedule.ChecklistItems = checklistItems;
            await db.SaveChangesAsync();
            return Results.Ok(schedule);
        });

        // Open to any signed-in user, not only admins. Both schedule checks come before the loop
        // below. With a frequency of 0, a daily step adds nothing and the due date would never
        // pass today.
        app.MapPost("/api/maintenance/schedules/{id:int}/complete", async (int id, HttpContext http, CompleteMaintenanceRequest input, DalrevelDbContext db) =>
        {
            var schedule = await db.MaintenanceSchedules
                .Include(x => x.ChecklistItems)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (schedule is null) return Results.NotFound();
            if (schedule.FrequencyType == FrequencyType.OperatingHours)
                return Results.BadRequest(new { message = "Operating-hours maintenance is not supported yet. Use a date-based schedule for V1." });
            if (schedule.FrequencyValue < 1)
                return Results.BadRequest(new { message = "Correct this schedule's frequency before completing it." });

            var expectedItemIds = schedule.ChecklistItems.Select(x => x.Id).ToHashSet();
            if (input.TimeSpentMinutes < 0) return Results.BadRequest(new { message = "Time spent cannot be negative." });

            // ChecklistResults wins when present. Otherwise each id in CheckedChecklistItemIds is
            // treated as Passed with Medium severity.
            var submittedResults = input.ChecklistResults ?? (input.CheckedChecklistItemIds ?? []).Select(itemId => new ChecklistResult(itemId, "Passed", null, FaultSeverity.Medium)).ToList();
            var submittedIds = submittedResults.Select(x => x.ChecklistItemId).ToHashSet();
            // A duplicate shows up as a count mismatch: ids [5, 5] give 2 results but a set of 1.
            // Ids not on this schedule are rejected too.
            if (submittedResults.Count != submittedIds.Count || submittedIds.Except(expectedItemIds).Any())
                return Results.BadRequest(new { message = "Submit each checklist item once, using only items from this schedule." });
            // Every current item needs an outcome. A schedule with no checklist items accepts an
            // empty submission.
            if (expectedItemIds.Except(submittedIds).Any()) return Results.BadRequest(new { message = "Record an outcome for every checklist item." });
            if (submittedResults.Any(x => x.Outcome is not ("Passed" or "ProblemFound" or "UnableToCheck"))) return Results.BadRequest(new { message = "Choose a valid checklist outcome." });
            if (submittedResults.Any(x => x.Outcome != "Passed" && string.IsNullOrWhiteSpace(x.Reason))) return Results.BadRequest(new { message = "Explain every problem found or check that could not be completed." });
            // Severity is validated for every result, including Passed ones, whose severity is
            // never used.
            if (submittedResults.Any(x => !Enum.IsDefined(x.Severity))) return Results.BadRequest(new { message = "Choose a valid fault severity." });
            var byId = submittedResults.ToDictionary(x => x.ChecklistItemId);
            // The lookups by id cannot fail because the checks above matched both id sets exactly.
            // Snapshot items follow SortOrder. IsChecked is true only for Passed, and the reason
            // is kept, trimmed, only for other outcomes.
            var snapshot = schedule.ChecklistItems.OrderBy(x => x.SortOrder).Select(x => new ChecklistSnapshotItem(x.Id, x.Text, byId[x.Id].Outcome == "Passed", byId[x.Id].Outcome, byId[x.Id].Outcome == "Passed" ? null : byId[x.Id].Reason.Trim())).ToList();
            // One open fault is added per item that did not pass. It takes the submitted severity
            // and names the current user as the reporter.
            foreach (var failed in snapshot.Where(x => !x.IsChecked)) db.Faults.Add(new Fault
            {
                AssetId = schedule.AssetId,
                Title = (failed.Outcome == "ProblemFound" ? "Problem found" : "Unable to check") + ": " + failed.Text,
                Description = "Found during " + schedule.Name + ".\n" + failed.Reason,
                Severity = byId[failed.ChecklistItemId].Severity,
                Status = FaultStatus.Open, ReportedBy = CurrentUser(http).Name
            });
            var record = new MaintenanceRecord
            {
                AssetId = schedule.AssetId,
                MaintenanceScheduleId = schedule.Id,
                CompletedBy = CurrentUser(http).Name,
                Notes = input.Notes ?? "",
                TimeSpentMinutes = input.TimeSpentMinutes,
                ChecklistSnapshotJson = JsonSerializer.Serialize(snapshot)
            };
            db.Add(record);
            // Steps from the previous due date, not from today, so the cadence is kept. It repeats
            // until the date is after today. For example, a weekly schedule due on day 1 and
            // completed on day 20 steps to 8, 15 and then 22. The do-while advances at least once,
            // even when completed early.
            do
                schedule.NextDueDate = CalculateNextDueDate(schedule, schedule.NextDueDate);
            while (schedule.NextDueDate <= DateOnly.FromDateTime(DateTime.Today));

            // One save stores the new faults, the record and the advanced due date together.
            await db.SaveChangesAsync();
            return Results.Ok(new { record, schedule });
        });

        app.MapGet("/api/faults", async (DalrevelDbContext db) => await db.Faults.Include(x => x.Asset).OrderByDescending(x => x.ReportedAt).ToListAsync());
        // Any signed-in user may report. The server sets the report time and reporter and clears
        // the assignment and resolution fields, so the client cannot preset them.
        app.MapPost("/api/faults", async (HttpContext http, Fault fault, DalrevelDbContext db) => { if (string.IsNullOrWhiteSpace(fault.Title) || !await db.Assets.AnyAsync(x => x.Id == fault.AssetId && x.IsActive)) return Results.BadRequest(new { message = "Enter a fault title and choose active equipment." }); fault.Asset = null; fault.Id = 0; fault.ReportedAt = DateTime.UtcNow; fault.ReportedBy = CurrentUser(http).Name; fault.AssignedTo = ""; fault.ResolvedAt = null; fault.ResolutionNotes = ""; db.Add(fault); await db.SaveChangesAsync(); return Results.Created($"/api/faults/{fault.Id}", fault); });
        // Report time and reporter are kept from the stored fault. Marking a fault resolved keeps
        // a client-supplied ResolvedAt or uses now, and records the current user as AssignedTo.
        // Any other status clears ResolvedAt. All other scalars, ResolutionNotes included, are
        // copied from the body.
        app.MapPut("/api/faults/{id:int}", async (int id, HttpContext http, Fault input, DalrevelDbContext db) => { var fault = await db.Faults.FindAsync(id); if (fault is null) return Results.NotFound(); if (string.IsNullOrWhiteSpace(input.Title) || (input.AssetId != fault.AssetId && !await db.Assets.AnyAsync(x => x.Id == input.AssetId && x.IsActive))) return Results.BadRequest(new { message = "Enter a fault title and choose active equipment." }); input.Id = id; input.ReportedAt = fault.ReportedAt; input.ReportedBy = fault.ReportedBy; if (input.Status == FaultStatus.Resolved) { input.ResolvedAt ??= DateTime.UtcNow; input.AssignedTo = CurrentUser(http).Name; } else input.ResolvedAt = null; db.Entry(fault).CurrentValues.SetValues(input); await db.SaveChangesAsync(); return Results.Ok(fault); });

        // A null assetId loads records and faults for all assets. The events are merged and sorted
        // in memory. A resolved fault gives two entries, one reported and one resolved. The sort
        // reads the "date" property by reflection because the items are typed as object. The cast
        // requires each date to be a non-nullable DateTime, which is why ResolvedAt is unwrapped
        // with Value.
        async Task<List<object>> BuildTimeline(DalrevelDbContext db, int? assetId)
        {
            var records = await db.MaintenanceRecords.Include(x => x.Asset).Where(x => assetId == null || x.AssetId == assetId).ToListAsync();
            var faults = await db.Faults.Include(x => x.Asset).Where(x => assetId == null || x.AssetId == assetId).ToListAsync();
            return records.Select(x => (object)new { date = x.CompletedAt, kind = "maintenance-completed", title = (JsonSerializer.Deserialize<List<ChecklistSnapshotItem>>(x.ChecklistSnapshotJson) ?? []).Any(item => !item.IsChecked) ? "Inspection completed — issues reported" : "Maintenance completed", assetId = x.AssetId, asset = x.Asset.Name, detail = x.Notes, person = x.CompletedBy, checklist = JsonSerializer.Deserialize<List<ChecklistSnapshotItem>>(x.ChecklistSnapshotJson) ?? [] })
                .Concat(faults.Select(x => (object)new { date = x.ReportedAt, kind = "fault-reported", title = x.Title, assetId = x.AssetId, asset = x.Asset.Name, detail = x.Description, person = x.ReportedBy }))
                .Concat(faults.Where(x => x.ResolvedAt is not null).Select(x => (object)new { date = x.ResolvedAt!.Value, kind = "fault-resolved", title = x.Title, assetId = x.AssetId, asset = x.Asset.Name, detail = x.ResolutionNotes, person = x.AssignedTo }))
                .OrderByDescending(x => (DateTime)x.GetType().GetProperty("date")!.GetValue(x)!).ToList();
        }
        // assetId is an optional query-string value; leaving it out returns the whole timeline.
        app.MapGet("/api/history", async (int? assetId, DalrevelDbContext db) => await BuildTimeline(db, assetId));
        // An unknown asset Id returns an empty list, not 404.
        app.MapGet("/api/assets/{id:int}/history", async (int id, DalrevelDbContext db) => await BuildTimeline(db, id));
        app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));

        // Any unmatched path gets index.html, so client-side routes load the front end.
        app.MapFallbackToFile("index.html");
        // Blocks until shutdown; only the local function declaration follows.
        app.Run();

        void WriteNetworkSettings(bool enabled)
        {
            var config = JsonSerializer.Serialize(new
            {
                Kestrel = new
                {
                    Endpoints = new
                    {
                        DalrevelHttp = new
                        {
                            Url = $"http://{(enabled ? "0.0.0.0" : "127.0.0.1")}:{networkPort}"
                        }
                    }
                }
            });
            var temporaryPath = networkConfigPath + ".tmp";
            File.WriteAllText(temporaryPath, config);
            File.Move(temporaryPath, networkConfigPath, overwrite: true);
        }
    }

    /// <summary>
    /// OperatingHours reaches the throwing branch; the complete endpoint rejects it before calling
    /// this. AddMonths clamps to the month's end, so day 31 plus one month lands on day 30 of a
    /// 30-day month. Later steps then start from that shorter day. CustomDays is held to at least
    /// one day.
    /// </summary>
    private static DateOnly CalculateNextDueDate(MaintenanceSchedule schedule, DateOnly date) => schedule.FrequencyType switch
    {
        FrequencyType.Daily => date.AddDays(schedule.FrequencyValue),
        FrequencyType.Weekly => date.AddDays(7 * schedule.FrequencyValue),
        FrequencyType.Monthly => date.AddMonths(schedule.FrequencyValue),
        FrequencyType.Annually => date.AddYears(schedule.FrequencyValue),
        FrequencyType.CustomDays => date.AddDays(Math.Max(1, schedule.FrequencyValue)),
        _ => throw new InvalidOperationException($"Unsupported frequency type: {schedule.FrequencyType}")
    };
}

/*
 * Handles PIN sign-in and bearer sessions. Each PIN is stored as PBKDF2-SHA256 output with a
 * random 16-byte salt per user, so finding a user by PIN means loading the candidates and
 * rehashing the PIN with each one's salt in memory, at 100,000 iterations per user. CreateSession
 * hands back the raw token once and stores only its SHA-256 hex, which CurrentUser recomputes from
 * the Authorization header to find the session.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace Dalrevel.Api.Services;

/// <summary>
/// PIN sign-in: salted PIN hashes and bearer-token sessions of which only the token's hash is stored.
/// </summary>
public static class LocalAuth
{
    private const int Iterations = 100_000;

    /// <summary>
    /// For example, 1234 and 12345678 pass, while 123, 123456789, 12a4 and null fail.
    /// </summary>
    public static bool IsValidPin(string? pin) => pin is { Length: >= 4 and <= 8 } && pin.All(char.IsAsciiDigit);

    public static (string Hash, string Salt) HashPin(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(Pbkdf2(pin, salt)), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// Inactive users are included, so a deactivated user's PIN stays taken. exceptUserId leaves
    /// one user out of the comparison.
    /// </summary>
    public static async Task<bool> PinInUse(DalrevelDbContext db, string pin, int? exceptUserId = null) =>
        (await db.AppUsers.Where(x => x.Id != exceptUserId).ToListAsync()).Any(x => PinMatches(x, pin));

    public static async Task<AppUser?> FindUserByPin(DalrevelDbContext db, string pin) =>
        (await db.AppUsers.Where(x => x.IsActive).ToListAsync()).FirstOrDefault(x => PinMatches(x, pin));

    public static async Task<string> CreateSession(DalrevelDbContext db, AppUser user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        db.AuthSessions.Add(new AuthSession { AppUserId = user.Id, TokenHash = HashToken(token) });
        await db.SaveChangesAsync();
        return token;
    }

    public static string HashToken(string token) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Returns null when the Authorization header has no bearer token, the token is unknown, or its
    /// user is inactive.
    /// </summary>
    public static async Task<AppUser?> CurrentUser(HttpContext context, DalrevelDbContext db)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        // The prefix is matched ignoring case and the rest is trimmed, so padding around the token
        // still hashes to the stored value.
        var tokenHash = HashToken(authorization["Bearer ".Length..].Trim());
        var session = await db.AuthSessions.FirstOrDefaultAsync(x => x.TokenHash == tokenHash);
        // Sessions are not deleted when a user is deactivated; the IsActive condition here is what
        // locks that user out.
        return session is null ? null : await db.AppUsers.FirstOrDefaultAsync(x => x.Id == session.AppUserId && x.IsActive);
    }

    public static object PublicUser(AppUser user) => new { user.Id, user.Name, user.Role, user.IsActive };

    private static bool PinMatches(AppUser user, string pin) =>
        CryptographicOperations.FixedTimeEquals(Pbkdf2(pin, Convert.FromBase64String(user.PinSalt)), Convert.FromBase64String(user.PinHash));

    private static byte[] Pbkdf2(string pin, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, 32);
}

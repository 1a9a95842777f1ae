// Stand-in for the LMS API: sign-in (JWT-shaped HS256 tokens), refresh with rotation, user detail, permission check.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LmsServer;

public sealed class Tokens(IConfiguration cfg)
{
    readonly byte[] _key = cfg["Lms:SigningKey"] is { Length: > 0 } k ? Encoding.UTF8.GetBytes(k) : RandomNumberGenerator.GetBytes(32);
    public readonly int AccessSeconds = cfg.GetValue("Lms:TokenLifetimeSeconds", 3600);
    public readonly int RefreshSeconds = cfg.GetValue("Lms:RefreshTokenLifetimeSeconds", 86400);
    readonly Dictionary<string, (string UserId, DateTime Exp)> _refresh = [];

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] UnB64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    string Sign(JsonObject payload)
    {
        var head = B64(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var body = B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return $"{head}.{body}.{B64(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{head}.{body}")))}";
    }

    /// <summary>Issues an access token and a rotating refresh token for the user.</summary>
    public object Issue(User u)
    {
        var now = DateTimeOffset.UtcNow;
        var exp = now.AddSeconds(AccessSeconds);
        var access = Sign(new JsonObject
        {
            ["sub"] = u.Id, ["name"] = u.FullName, ["preferred_username"] = u.Username, ["role"] = u.Role,
            ["business_unit_codes"] = u.BusinessUnitCode, ["typ"] = "access", ["jti"] = Guid.NewGuid().ToString("N"),
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = exp.ToUnixTimeSeconds(),
        });
        var rexp = now.AddSeconds(RefreshSeconds);
        var refresh = Sign(new JsonObject
        {
            ["sub"] = u.Id, ["typ"] = "refresh", ["jti"] = Guid.NewGuid().ToString("N"),
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = rexp.ToUnixTimeSeconds(),
        });
        _refresh[refresh] = (u.Id, rexp.UtcDateTime);
        return new
        {
            UserData = new { u.Id, u.Email, u.FullName, Roles = new { RoleCode = u.Role } },
            AccessToken = access, RefreshToken = refresh, Expired = exp.UtcDateTime.ToString("O"),
        };
    }

    /// <summary>Takes a refresh token once: it is removed whether or not it is still valid.</summary>
    public string? Redeem(string token) =>
        _refresh.Remove(token ?? "", out var r) && r.Exp > DateTime.UtcNow ? r.UserId : null;

    /// <summary>The signed-in user from the bearer header or ?access_token=, or null.</summary>
    public User? Authenticate(HttpContext ctx, Store store)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        var token = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : ctx.Request.Query["access_token"].ToString();
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var expected = B64(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}")));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2]))) return null;
            var p = JsonNode.Parse(UnB64(parts[1]))!;
            if ((string?)p["typ"] != "access" || (long)p["exp"]! <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return store.S.Users.FirstOrDefault(u => u.Id == (string?)p["sub"]);
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }
}

public sealed record LoginRequest(string? Username, string? Password, string? DeviceName);
public sealed record RefreshRequest(string? RefreshToken);

public static class IdentityApi
{
    public static User Me(this HttpContext ctx) => (User)ctx.Items["user"]!;

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/identity/auth/login", (LoginRequest req, Store st, Tokens t) =>
        {
            var u = st.S.Users.FirstOrDefault(x => Store.Eq(x.Username, req.Username) && x.Password == req.Password);
            return u is null ? Reply.Fail(401, "Invalid username or password.") : Reply.Ok(t.Issue(u), "Login successful");
        });

        app.MapPost("/api/identity/auth/refresh-token", (RefreshRequest req, Store st, Tokens t) =>
        {
            var id = t.Redeem(req.RefreshToken ?? "");
            var u = id is null ? null : st.S.Users.FirstOrDefault(x => x.Id == id);
            return u is null ? Reply.Fail(401, "Refresh token is invalid or expired.") : Reply.Ok(t.Issue(u));
        });

        app.MapGet("/api/identity/user/get-by-id/{id}", (string id, Store st) =>
        {
            var u = st.S.Users.FirstOrDefault(x => Store.Eq(x.Id, id));
            if (u is null) return Reply.Fail(404, $"User '{id}' not found.");
            var mappings = u.Warehouses
                .Select(c => st.S.Warehouses.FirstOrDefault(w => Store.Eq(w.Code, c)))
                .OfType<Warehouse>()
                .GroupBy(w => w.BusinessUnitCode)
                .Select(g => new
                {
                    BusinessUnitCode = g.Key,
                    BusinessUnitName = st.S.BusinessUnits.FirstOrDefault(b => b.Code == g.Key)?.Name ?? g.Key,
                    Warehouses = g.Select(w => new { WarehouseCode = w.Code, WarehouseName = w.Name }).ToList(),
                });
            return Reply.Ok(new { u.Id, u.FullName, BusinessUnitMappings = mappings.ToList() });
        });

        app.MapGet("/api/identity/permission/has/{code}", (string code, HttpContext ctx) =>
            Reply.Ok(new { PermissionCode = code, IsGranted = ctx.Me().Permissions.Any(p => Store.Eq(p, code)) }));
    }
}

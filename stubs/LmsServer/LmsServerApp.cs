// Stand-in for the LMS API: host set-up, JSON rules, correlation id, bearer check, envelope.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace LmsServer;

/// <summary>Entry point for the stand-in; tests start it in-process with <see cref="StartAsync"/>.</summary>
public static class LmsServerApp
{
    public static readonly JsonSerializerOptions Json = Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));

    internal static JsonSerializerOptions Configure(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = null;
        o.PropertyNameCaseInsensitive = true;
        o.IncludeFields = true;
        o.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        o.Converters.Add(new JsonStringEnumConverter());
        return o;
    }

    /// <summary>Builds the app from command-line style args (e.g. --urls, --Lms:TokenLifetimeSeconds=120).</summary>
    public static WebApplication Build(string[] args, IDictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.ConfigureHttpJsonOptions(o => Configure(o.SerializerOptions));
        builder.Services.AddSignalR().AddJsonProtocol(o => Configure(o.PayloadSerializerOptions));
        var store = Store.Load(builder.Configuration);
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton(new Tokens(builder.Configuration));

        var app = builder.Build();
        var gate = new SemaphoreSlim(1, 1);
        app.Use(async (ctx, next) =>
        {
            var cid = ctx.Request.Headers["X-Correlation-ID"].ToString();
            if (string.IsNullOrWhiteSpace(cid)) cid = Guid.NewGuid().ToString();
            ctx.Items["cid"] = cid;
            ctx.Response.Headers["X-Correlation-ID"] = cid;
            var path = ctx.Request.Path.Value ?? "/";
            if (!IsAnonymous(ctx.Request.Method, path))
            {
                var user = ctx.RequestServices.GetRequiredService<Tokens>().Authenticate(ctx, store);
                if (user is null)
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.Headers.WWWAuthenticate = "Bearer";
                    return;
                }
                ctx.Items["user"] = user;
            }
            if (path.StartsWith("/hubs/", StringComparison.OrdinalIgnoreCase)) { await next(); return; }
            await gate.WaitAsync(ctx.RequestAborted); // one request at a time: the in-memory state needs no finer locks
            try { await next(); } finally { gate.Release(); }
        });

        foreach (var p in new[] { "/", "/health", "/api/health", "/api/v5/health" })
            app.MapMethods(p, ["GET", "HEAD"], () => Results.Json(new { Status = "Healthy" }, Json));
        app.MapHub<SensorHub>("/hubs/sensor");
        IdentityApi.Map(app);
        WeighingApi.Map(app);
        DetachApi.Map(app);
        ServiceApi.Map(app);
        ConfigApi.Map(app);
        return app;
    }

    /// <summary>Starts the stand-in on <paramref name="url"/> (port 0 = any free port) and returns it with its bound base address.</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(string url = "http://127.0.0.1:0", IDictionary<string, string?>? settings = null)
    {
        var app = Build(["--urls", url], settings);
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, bound.TrimEnd('/'));
    }

    static readonly string[] AnonymousPrefixes =
        ["/api/identity/auth/login", "/api/identity/auth/refresh-token", "/files/", "/api/v1/com/stabilitystatus"];

    static bool IsAnonymous(string method, string path) =>
        path is "/" || path.Equals("/health", StringComparison.OrdinalIgnoreCase) || path.EndsWith("/health", StringComparison.OrdinalIgnoreCase)
        || AnonymousPrefixes.Any(a => path.StartsWith(a, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The LMS envelope. Written by the result itself so Meta.CorrelationId echoes the request.</summary>
public sealed record Reply(bool Status, int Code, string Message, object? Record = null, object? Records = null,
    object? Pagination = null, bool RecordArray = false) : IResult
{
    public static Reply Ok(object? record, string message = "Success") => new(true, 200, message, record);
    public static Reply List<T>(IEnumerable<T> rows, object? pagination = null) => new(true, 200, "Success", null, rows.ToList(), pagination);
    public static Reply Array<T>(IEnumerable<T> rows) => new(true, 200, "Success", null, rows.ToList(), null, true);
    public static Reply Fail(int code, string message) => new(false, code, message);

    public static object Paging(int page, int limit, int total) =>
        new { Page = page, Limit = limit, Total = total, TotalRecord = total, TotalPage = limit <= 0 ? 1 : (total + limit - 1) / limit };

    public Task ExecuteAsync(HttpContext ctx)
    {
        var meta = new
        {
            CorrelationId = ctx.Items["cid"] as string ?? "",
            Code,
            Message,
            ExceptionMessage = Status ? "" : $"{Code}: {Message}",
            Status,
            Pagination,
        };
        object data = RecordArray ? new { Record = Records } : new { Record, Records };
        return ctx.Response.WriteAsJsonAsync(new { Meta = meta, Data = data }, LmsServerApp.Json);
    }
}

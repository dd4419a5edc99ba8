// Stand-in for the agent's cloud server: sign-in, token refresh, tenant settings, alerts and
// heartbeats, served on 127.0.0.1. Users, tenants with their devices and events, and versions come
// from a data file (--data, default data.json beside the program), read again on every request.
// What it receives (alerts, heartbeats, token refreshes) is appended as JSON lines to --received (default
// received.jsonl in the working folder).
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

namespace CloudServer;

public static class CloudServerApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var dataFile = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var receivedFile = app.Configuration["received"] ?? "received.jsonl";
        var key = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        var accessTokens = new ConcurrentDictionary<string, (string Email, string Tenant, DateTime Expires)>();
        var refreshTokens = new ConcurrentDictionary<string, (string Email, string Tenant)>();
        var writeLock = new object();

        JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile))!;

        IResult Error(int status, string error, string message) =>
            Results.Json(new { error, errorMessage = message }, statusCode: status);

        bool ClientAllowed(HttpRequest request)
        {
            var client = Data()["client"]!;
            var expected = Convert.ToBase64String(Encoding.Latin1.GetBytes($"{client["id"]}:{client["secret"]}"));
            return request.Headers.Authorization.ToString() == "Basic " + expected;
        }

        IResult IssueTokens(string email, string tenant)
        {
            var data = Data();
            var expires = DateTime.UtcNow.AddSeconds((double?)data["accessTokenLifetimeSeconds"] ?? 3600);
            var access = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                issuer: "cloud-server-stand-in",
                claims: new[] { new Claim("sub", email), new Claim("tenant", tenant), new Claim("jti", Guid.NewGuid().ToString()) },
                expires: expires,
                signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)));
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            accessTokens[access] = (email, tenant, expires);
            refreshTokens[refresh] = (email, tenant);
            return Results.Json(new
            {
                access_token = access,
                refresh_token = refresh,
                tenantId = (string?)TenantOf(data, tenant)?["settings"]?["tenantId"],
                latestClientAppVersion = (string?)data["latestClientAppVersion"]
            });
        }

        JsonNode? TenantOf(JsonNode data, string tenant) =>
            data["tenants"]!.AsArray().FirstOrDefault(t => (string?)t!["name"] == tenant);

        // The tenant of a Bearer token this server issued and that has not expired, else null.
        string? BearerTenant(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && accessTokens.TryGetValue(header.Substring(7), out var issued)
                && issued.Expires > DateTime.UtcNow ? issued.Tenant : null;
        }

        void Record(string kind, string tenant, JsonNode? body)
        {
            var line = new JsonObject { ["kind"] = kind, ["tenant"] = tenant, ["receivedAtUtc"] = DateTime.UtcNow, ["body"] = body };
            lock (writeLock)
            {
                File.AppendAllText(receivedFile, line.ToJsonString() + "\n");
            }
        }

        app.MapPost("/login/agent/v1/signin-with-email", async (HttpRequest request) =>
        {
            if (!ClientAllowed(request))
            {
                return Error(401, "invalid_client", "Unknown client credentials.");
            }
            var form = await request.ReadFormAsync();
            var user = Data()["users"]!.AsArray().FirstOrDefault(u =>
                (string?)u!["email"] == form["username"] && (string?)u["password"] == form["password"] && (string?)u["tenant"] == form["tenantName"]);
            return user == null
                ? Error(401, "invalid_grant", "Invalid email, password or tenant.")
                : IssueTokens((string)user["email"]!, (string)user["tenant"]!);
        });

        app.MapPost("/login/agent/v1/refresh-token", async (HttpRequest request) =>
        {
            if (!ClientAllowed(request))
            {
                return Error(401, "invalid_client", "Unknown client credentials.");
            }
            var form = await request.ReadFormAsync();
            if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var owner))
            {
                return Error(400, "invalid_grant", "Unknown refresh token.");
            }
            Record("refresh", owner.Tenant, null);
            return IssueTokens(owner.Email, owner.Tenant);
        });

        app.MapGet("/api/agent/v1/tenant-settings", (HttpRequest request) =>
        {
            var tenant = BearerTenant(request);
            var settings = tenant == null ? null : TenantOf(Data(), tenant)?["settings"];
            return settings == null
                ? Error(401, "invalid_token", "The access token is not valid.")
                : Results.Content(settings.ToJsonString(), "application/json");
        });

        app.MapPost("/api/agent/v1/alert", async (HttpRequest request) =>
        {
            var tenant = BearerTenant(request);
            if (tenant == null)
            {
                return Error(401, "invalid_token", "The access token is not valid.");
            }
            Record("alert", tenant, await JsonNode.ParseAsync(request.Body));
            return Results.Json(new { result = "accepted" });
        });

        app.MapPost("/api/agent/v1/agent-heartbeat", async (HttpRequest request) =>
        {
            var tenant = BearerTenant(request);
            if (tenant == null)
            {
                return Error(401, "invalid_token", "The access token is not valid.");
            }
            Record("heartbeat", tenant, await JsonNode.ParseAsync(request.Body));
            var data = Data();
            return Results.Json(new
            {
                tenantName = tenant,
                heartbeatIntervalInHour = (int?)data["heartbeatIntervalInHour"] ?? 1,
                latestTenantSettingsVersion = (string?)TenantOf(data, tenant)?["settings"]?["settingsVersion"],
                latestAgentAppVersion = (string?)data["latestAgentAppVersion"]
            });
        });

        return app;
    }
}

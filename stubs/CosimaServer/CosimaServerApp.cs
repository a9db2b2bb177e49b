// Stand-in for a COSIMA server and its OpenID Connect sign-in provider, which can't be had here.
// It answers what the DORDAVIO Launcher calls below /cmsweb, /restapi and /oidc, from the data folder.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Net.Http.Headers;

namespace CosimaServer;

public static class CosimaServerApp
{
    // as LauncherConstants.HEADER_ERROR_CODE, ERROR_CODE_CONFIGSERVICE_1002 and PROJECT_CONFIG_NULL_VALUE of the launcher
    private const string HEADER_ERROR_CODE = "X-Error-Code";
    private const string ERROR_CODE_CONFIGSERVICE_1002 = "CONFIGSERVICE_1002";
    private const string PROJECT_CONFIG_NULL_VALUE = "null";

    private record AuthorizationCode(string User, string RedirectUri, string? CodeChallenge, string? Nonce);

    /// <summary>
    /// Creates the server for the data folder; <paramref name="configure"/> may change the settings read from it.
    /// </summary>
    public static WebApplication Create(string dataDirectory, Action<CosimaSettings>? configure = null)
    {
        var settings = JsonSerializer.Deserialize<CosimaSettings>(File.ReadAllText(Path.Combine(dataDirectory, "settings.json")))!;
        configure?.Invoke(settings);

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{settings.Port}");
        var app = builder.Build();

        var codes = new ConcurrentDictionary<string, AuthorizationCode>();
        var accessTokens = new ConcurrentDictionary<string, (string User, DateTimeOffset Expires)>();
        var refreshTokens = new ConcurrentDictionary<string, string>();

        string ServerAddress(HttpRequest request) => $"{request.Scheme}://{request.Host}";
        string Issuer(HttpRequest request) => ServerAddress(request) + "/oidc";
        string ClientId() => settings.ProjectConfig.GetValueOrDefault(settings.ClientIdKey) ?? "";
        string? SignedInUser(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && accessTokens.TryGetValue(header["Bearer ".Length..], out var token)
                   && token.Expires > DateTimeOffset.UtcNow ? token.User : null;
        }

        // COSIMA
        app.MapGet("/cmsweb/getProjectConfigValue", (string key, HttpRequest request, HttpResponse response) =>
        {
            if (!settings.ProjectConfig.TryGetValue(key, out var value))
            {
                response.Headers[HEADER_ERROR_CODE] = ERROR_CODE_CONFIGSERVICE_1002;
                return Results.NotFound();
            }
            return Results.Text(string.IsNullOrEmpty(value) ? PROJECT_CONFIG_NULL_VALUE : value.Replace("{server}", ServerAddress(request)));
        });

        app.MapGet("/cmsweb/serverInfo", () => Results.Json(new { settings.KernelVersion, settings.ProjectVersion }));

        app.MapGet("/cmsweb/launcherTiles", (HttpRequest request) =>
        {
            if (SignedInUser(request) == null)
            {
                return Results.Unauthorized();
            }
            if (!settings.Licensed)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
            string tiles = File.ReadAllText(Path.Combine(dataDirectory, settings.TilesFile));
            return Results.Text(tiles.Replace("{server}", ServerAddress(request)), "application/json");
        });

        app.MapGet("/cmsweb/launcherDownload/{**path}", (string path, HttpRequest request) =>
        {
            if (SignedInUser(request) == null)
            {
                return Results.Unauthorized();
            }
            string downloads = Path.GetFullPath(Path.Combine(dataDirectory, settings.DownloadDirectory));
            string file = Path.GetFullPath(Path.Combine(downloads, path));
            if (!file.StartsWith(downloads + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                return Results.NotFound();
            }
            string hash;
            using (var stream = File.OpenRead(file))
            {
                hash = Convert.ToHexStringLower(MD5.HashData(stream));
            }
            return Results.File(file, "application/octet-stream", lastModified: File.GetLastWriteTimeUtc(file),
                entityTag: new EntityTagHeaderValue($"\"{hash}\""), enableRangeProcessing: true);
        });

        // a licence server: it never has an XMAX licence and takes no COSIMA licence
        app.MapGet("/cmsweb/xmaxLicense", (HttpRequest request) => SignedInUser(request) == null ? Results.Unauthorized() : Results.NotFound());
        app.MapGet("/cmsweb/xmaxLicenseInfo", (HttpRequest request) => SignedInUser(request) == null ? Results.Unauthorized() : Results.NotFound());
        IResult ImportLicense(HttpRequest request)
        {
            string? user = SignedInUser(request);
            if (user == null || !settings.Admins.Contains(user))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            return Results.Json(new
            {
                ExceptionClass = "LicenseException",
                ErrorCode = "1210",
                ErrorMessage = "Invalid license",
                DetailMessage = "The license could not be verified"
            }, statusCode: StatusCodes.Status400BadRequest);
        }
        app.MapPost("/restapi/importLicense", ImportLicense);
        app.MapPost("/cmsweb/restapi/importLicense", (HttpRequest request) =>
            int.Parse(settings.KernelVersion.Split('.')[0]) >= 26 ? ImportLicense(request) : Results.NotFound());

        // the sign-in provider
        app.MapGet("/oidc/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(request),
            ["authorization_endpoint"] = Issuer(request) + "/authorize",
            ["token_endpoint"] = Issuer(request) + "/token",
            ["end_session_endpoint"] = Issuer(request) + "/end_session",
            ["jwks_uri"] = Issuer(request) + "/jwks",
            ["response_types_supported"] = new[] { "code" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "HS256" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            ["code_challenge_methods_supported"] = new[] { "S256" }
        }));

        app.MapGet("/oidc/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));

        // signs the configured user in at once
        app.MapGet("/oidc/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string? redirectUri = query["redirect_uri"];
            if (query["client_id"] != ClientId() || query["response_type"] != "code" || string.IsNullOrEmpty(redirectUri))
            {
                return Results.BadRequest("invalid authorization request");
            }
            string code = NewToken();
            // Any redirect_uri is accepted and stored. OpenID Connect providers require it to
            // match one registered for the client.
            codes[code] = new AuthorizationCode(settings.User, redirectUri, query["code_challenge"], query["nonce"]);
            return Results.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
        });

        app.MapPost("/oidc/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // The client is read only from the form body. A spec-following provider also accepts
            // HTTP Basic credentials, which are the default when discovery, as here, names no
            // token_endpoint_auth_methods_supported.
            if (form["client_id"] != ClientId() || (settings.ClientSecret != "" && form["client_secret"] != settings.ClientSecret))
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }
            string user;
            string? idToken = null;
            if (form["grant_type"] == "authorization_code")
            {
                // code_challenge_method is never read, so the challenge is always checked as S256.
                // Under PKCE, a request that gives no method means plain.
                if (!codes.TryRemove(form["code"].ToString(), out var code) || code.RedirectUri != form["redirect_uri"]
                    || (code.CodeChallenge != null && code.CodeChallenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
                {
                    return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
                }
                user = code.User;
                idToken = IdToken(Issuer(request), ClientId(), settings.ClientSecret, user, code.Nonce);
            }
            else if (form["grant_type"] == "refresh_token" && refreshTokens.TryRemove(form["refresh_token"].ToString(), out var refreshUser))
            {
                user = refreshUser;
            }
            else
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            }
            string accessToken = NewToken();
            string refreshToken = NewToken();
            accessTokens[accessToken] = (user, DateTimeOffset.UtcNow.AddSeconds(settings.TokenLifetimeSeconds));
            refreshTokens[refreshToken] = user;
            var answer = new Dictionary<string, object>
            {
                ["access_token"] = accessToken,
                ["refresh_token"] = refreshToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = settings.TokenLifetimeSeconds
            };
            if (idToken != null)
            {
                answer["id_token"] = idToken;
            }
            return Results.Json(answer);
        });

        // signs the configured user out: all its tokens end
        app.MapGet("/oidc/end_session", (HttpRequest request) =>
        {
            foreach (var token in accessTokens.Where(t => t.Value.User == settings.User))
            {
                accessTokens.TryRemove(token.Key, out _);
            }
            foreach (var token in refreshTokens.Where(t => t.Value == settings.User))
            {
                refreshTokens.TryRemove(token.Key, out _);
            }
            string? redirectUri = request.Query["post_logout_redirect_uri"];
            return string.IsNullOrEmpty(redirectUri) ? Results.Text("Signed out") : Results.Redirect(redirectUri);
        });

        return app;
    }

    private static string NewToken()
    {
        return Base64Url(RandomNumberGenerator.GetBytes(32));
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string IdToken(string issuer, string clientId, string clientSecret, string user, string? nonce)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object> { ["iss"] = issuer, ["aud"] = clientId, ["sub"] = user, ["iat"] = now, ["exp"] = now + 300 };
        if (nonce != null)
        {
            claims["nonce"] = nonce;
        }
        string unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        return unsigned + "." + Base64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(clientSecret), Encoding.ASCII.GetBytes(unsigned)));
    }
}

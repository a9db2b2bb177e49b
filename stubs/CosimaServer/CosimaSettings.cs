// Stand-in for a COSIMA server and its OpenID Connect sign-in provider: its settings, read from settings.json in the data folder.
namespace CosimaServer;

public class CosimaSettings
{
    /// <summary>Port on 127.0.0.1; 0 takes a free one.</summary>
    public int Port { get; set; } = 8080;
    public string KernelVersion { get; set; } = "";
    public string ProjectVersion { get; set; } = "";
    /// <summary>Project configuration; "{server}" in a value stands for this server's address.</summary>
    public Dictionary<string, string?> ProjectConfig { get; set; } = new();
    /// <summary>Key of <see cref="ProjectConfig"/> that holds the OpenID client id.</summary>
    public string ClientIdKey { get; set; } = "";
    /// <summary>The client secret in plain text, that the token endpoint checks; empty for a public client.</summary>
    public string ClientSecret { get; set; } = "";
    /// <summary>The one user that the sign-in provider signs in.</summary>
    public string User { get; set; } = "";
    public List<string> Admins { get; set; } = new();
    public int TokenLifetimeSeconds { get; set; } = 300;
    /// <summary>False: the launcher tiles answer 503, as an unlicensed COSIMA does.</summary>
    public bool Licensed { get; set; } = true;
    public string TilesFile { get; set; } = "tiles.json";
    public string DownloadDirectory { get; set; } = "downloads";
}

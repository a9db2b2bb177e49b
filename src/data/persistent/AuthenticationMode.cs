namespace Launcher.data.persistent;

/// <summary>
/// Defines how the launcher handles the authentication process
/// </summary>
public enum AuthenticationMode
{
	/// <summary>
	/// Embedded mode means the launcher opens an embedded webview to handle authentication within the launcher application
	/// </summary>
	Embedded,
	/// <summary>
	/// External browser mode means the launcher opens the authentication process in the OS's default browser
	/// </summary>
	ExternalBrowser
}

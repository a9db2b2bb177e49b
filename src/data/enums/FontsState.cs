namespace Launcher.data.enums;

/// <summary>
/// NOT_CONFIGURED is separate from NOT_INSTALLED: the manifest asks for no fonts at all.
/// </summary>
public enum FontsState
{
	/// <summary>
	/// Xmax fonts are not installed 
	/// </summary>
	NOT_INSTALLED,


	/// <summary>
	/// Xmax fonts are installed 
	/// </summary>
	INSTALLED,

	/// <summary>
	/// No fonts entry defined in installation manifest
	/// </summary>
	NOT_CONFIGURED

}

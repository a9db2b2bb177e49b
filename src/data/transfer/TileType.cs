namespace Launcher.data.transfer;

/// <summary>
/// Decides whether an element becomes a WebTile or a rich client tile.
/// </summary>
enum TileType
{
	/// <summary>
	/// Element that contains the URL of a web page that should be opened in a WebTile.
	/// </summary>
	WEB,
	/// <summary>
	/// Element that contains a com_file reference URL of a rich client
	/// </summary>
	RICHCLIENT
}

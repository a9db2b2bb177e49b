namespace Launcher.controls.tiles;

/// <summary>
/// Possible states of a RichclientTile
/// </summary>
enum RichclientState
{
    /// <summary>
    /// Members take values from zero in declaration order, so reordering changes their numbers.
    /// </summary>
    NOT_DOWNLOADED,
    DOWNLOADING,
	INSTALLING,
	EXTRACTING,
	XMAX_VERSION_INCOMPATIBLE,
	FONTS_INSTALLATION_PENDING,
	THIRD_PARTY_INSTALLATIONS_PENDING,
    READY,
    UPDATE_AVAILABLE,
    UPDATE_WARNING
}

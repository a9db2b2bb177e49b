namespace Launcher.data.fonts;

/// <summary>
/// Outcome for one font file. ALREADY_* and OTHER_VERSION_* cover a font that was already present.
/// INSTALLED_FOR_USER is a new per-user install. INVALID_FONT_FILE means the input is not a font.
/// </summary>
public enum FontInstallStatus
{
    /// <summary>
    /// Font already installed at system wide level.
    /// </summary>
    ALREADY_INSTALLED_SYSTEMWIDE,
    /// <summary>
    /// Font already installed at user level.
    /// </summary>
    ALREADY_INSTALLED_FOR_USER,
    /// <summary>
    /// Font installed at user level only.
    /// </summary>
    INSTALLED_FOR_USER,
    /// <summary>
    /// Other version of font installed at system wide level.
    /// </summary>
    OTHER_VERSION_INSTALLED_SYSTEMWIDE,
    /// <summary>
    /// Other version of font installed at user level only.
    /// </summary>
    OTHER_VERSION_INSTALLED_FOR_USER,
    /// <summary>
    /// Font could not be installed
    /// </summary>
    FAILED_FOR_USER,
    /// <summary>
    /// Font is not installed
    /// </summary>
    NOT_INSTALLED,
    /// <summary>
    /// File is not a valid font file
    /// </summary>
    INVALID_FONT_FILE,

}

/*
 * A tile that adds an optional URL to the base tile fields.
 */
namespace Launcher.data.transfer
{
    class LauncherWebTile : LauncherTile
    {
        public string? Url { get; set; }
    }
}

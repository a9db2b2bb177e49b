namespace Launcher.data.fonts
{
    internal static class FontInstaller
    {
        public static Task<List<FontInstallInfo>> InstallFontsFromZipFile(string zipFilePath, bool systemWide, bool force = false)
        {
            throw new NotImplementedException();
        }
    }
}

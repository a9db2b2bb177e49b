using Launcher.util;
using log4net;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Launcher.data.fonts
{
    /// <summary>
    /// Installs the fonts of a ZIP file for the current user (user fonts folder and HKCU) or, elevated, system-wide
    /// (Windows fonts folder and HKLM).
    /// </summary>
    internal static class FontInstaller
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FontInstaller));

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResource(string fontFilePath);

        /// <summary>
        /// Installs the fonts in the ZIP file.
        /// </summary>
        /// <param name="zipFilePath">ZIP file with the font files</param>
        /// <param name="systemWide">install into the Windows fonts folder (one elevated step) instead of for the current user</param>
        /// <param name="force">install even fonts that are installed in the same version already</param>
        /// <returns>one entry per file of the ZIP file; empty if the ZIP file cannot be read</returns>
        public static async Task<List<FontInstallInfo>> InstallFontsFromZipFile(string zipFilePath, bool systemWide, bool force = false)
        {
            // A random folder name keeps separate runs from sharing extracted files. The finally
            // block deletes the folder.
            string tempDir = Path.Join(Path.GetTempPath(), "launcher-fonts-" + Path.GetRandomFileName());
            try
            {
                // A null result means the archive could not be unpacked. This returns an empty
                // list, as any exception below does.
                if (await ZipUtils.ExtractZip(zipFilePath, tempDir) == null)
                {
                    log.ErrorFormat("No fonts could be unpacked from '{0}'", zipFilePath);
                    return new List<FontInstallInfo>();
                }

                // Every extracted file gets an entry, including files that are not fonts, so the
                // result covers the whole ZIP.
                List<FontInstallInfo> fonts = Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories).Select(ReadFont).ToList();
                // Only files with at least one font family and no status from ReadFont go on to
                // installation. The others keep the status ReadFont gave them.
                List<FontInstallInfo> toInstall = fonts.FindAll(font => font.NumFontFamilies > 0 && font.Status == null);
                if (systemWide)
                {
                    InstallSystemWide(toInstall, force);
                }
                else
                {
                    toInstall.ForEach(font => InstallForUser(font, force));
                }
                fonts.ForEach(font => log.InfoFormat("{0}: {1}", font, font.Status));
                return fonts;
            }
            catch (Exception e)
            {
                log.Error($"Could not install fonts from '{zipFilePath}'", e);
                return new List<FontInstallInfo>();
            }
            finally
            {
                // Only an IOException during cleanup is caught and logged, so it does not replace
                // the returned result.
                try
                {
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
                catch (IOException e)
                {
                    log.Warn($"Could not delete temporary font folder '{tempDir}'", e);
                }
            }
        }

        private static FontInstallInfo ReadFont(string fontFilePath)
        {
            FontInstallInfo font = new FontInstallInfo(Path.GetFileName(fontFilePath)) { TempFontFilePath = fontFilePath };
            try
            {
                font.NumFontFamilies = Fonts.GetFontFamilies(fontFilePath).Count;
                // A readable file without a font family counts as not installed rather than as
                // invalid.
                if (font.NumFontFamilies == 0)
                {
                    log.InfoFormat("'{0}' holds no font", font.FontFileName);
                    font.Status = FontInstallStatus.NOT_INSTALLED;
                    return font;
                }
                (font.FontName, font.FontVersion) = ReadNameAndVersion(fontFilePath);
                // This value name must match both the HKCU value written for user installs and the
                // HKLM lookups and writes.
                font.RegistryKey = font.FontName + LauncherConstants.FONTS_REGISTRY_VALUE_SUFFIX;
            }
            catch (Exception e)
            {
                log.Error($"'{font.FontFileName}' is no valid font file", e);
                font.Status = FontInstallStatus.INVALID_FONT_FILE;
                font.FontInstallExceptionMessage = e.Message;
            }
            return font;
        }

        private static (string, string) ReadNameAndVersion(string fontFilePath)
        {
            GlyphTypeface typeface = new GlyphTypeface(new Uri(fontFilePath));
            string family = Localized(typeface.Win32FamilyNames);
            string face = Localized(typeface.Win32FaceNames);
            // A "Regular" or empty face is left out. Family "X" with face "Bold" gives "X Bold";
            // with "Regular" it gives just "X".
            return (face == "Regular" || string.IsNullOrEmpty(face) ? family : family + " " + face, Localized(typeface.VersionStrings));
        }

        private static string Localized(IDictionary<CultureInfo, string> names)
        {
            // Prefers en-US, then any culture, then "", so callers never get null.
            return names.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out string? name) ? name : names.Values.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// The version of the font that the registry key names under the font's name, or null if there is none.
        /// </summary>
        private static string? InstalledVersion(RegistryKey root, FontInstallInfo font, string fontsFolder)
        {
            using RegistryKey? fontsKey = root.OpenSubKey(LauncherConstants.FONTS_REGISTRY_KEY);
            // A missing key or value, or a value that is not a string, counts as not installed.
            if (fontsKey?.GetValue(font.RegistryKey) is not string installedFile)
            {
                return null;
            }
            // User installs store a full path, while the HKLM entries written below hold a bare
            // file name relative to the fonts folder. This resolves both forms.
            string installedPath = Path.IsPathFullyQualified(installedFile) ? installedFile : Path.Join(fontsFolder, installedFile);
            try
            {
                // Installed fonts are compared by version string only. A missing or unreadable
                // file counts as not installed.
                return File.Exists(installedPath) ? ReadNameAndVersion(installedPath).Item2 : null;
            }
            catch (Exception e)
            {
                log.Warn($"Could not read installed font file '{installedPath}'", e);
                return null;
            }
        }

        private static string? SystemVersion(FontInstallInfo font)
        {
            return InstalledVersion(Registry.LocalMachine, font, Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
        }

        private static void InstallForUser(FontInstallInfo font, bool force)
        {
            string? systemVersion = SystemVersion(font);
            // With force set, both version checks are skipped and the font is always copied.
            if (!force && systemVersion == font.FontVersion)
            {
                font.Status = FontInstallStatus.ALREADY_INSTALLED_SYSTEMWIDE;
                return;
            }
            if (!force && InstalledVersion(Registry.CurrentUser, font, LauncherConstants.PATH_USER_FONTS) == font.FontVersion)
            {
                font.Status = FontInstallStatus.ALREADY_INSTALLED_FOR_USER;
                return;
            }

            try
            {
                Directory.CreateDirectory(LauncherConstants.PATH_USER_FONTS);
                string target = Path.Join(LauncherConstants.PATH_USER_FONTS, font.FontFileName);
                // Overwrite is on, so a file with the same name but another version is replaced.
                File.Copy(font.TempFontFilePath, target, true);
                using (RegistryKey fontsKey = Registry.CurrentUser.CreateSubKey(LauncherConstants.FONTS_REGISTRY_KEY))
                {
                    fontsKey.SetValue(font.RegistryKey, target);
                }
                font.RegistryValue = target;
                // AddFontResource makes the font usable in the current session. Its return count
                // is not checked.
                AddFontResource(target);
                // system fonts take precedence over the user's
                font.Status = systemVersion != null ? FontInstallStatus.OTHER_VERSION_INSTALLED_SYSTEMWIDE : FontInstallStatus.INSTALLED_FOR_USER;
            }
            catch (Exception e)
            {
                log.Error($"Could not install font '{font.FontFileName}' for the current user", e);
                font.Status = FontInstallStatus.FAILED_FOR_USER;
                font.FontInstallExceptionMessage = e.Message;
            }
        }

        /// <summary>
        /// Copies the fonts into the Windows fonts folder and registers them in HKLM, in one elevated batch file.
        /// </summary>
        private static void InstallSystemWide(List<FontInstallInfo> fonts, bool force)
        {
            string systemFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            List<FontInstallInfo> toInstall = new List<FontInstallInfo>();
            foreach (FontInstallInfo font in fonts)
            {
                // Pre-filtering keeps already installed fonts out of the batch. When nothing is
                // left, no elevation prompt appears.
                if (!force && SystemVersion(font) == font.FontVersion)
                    font.Status = FontInstallStatus.ALREADY_INSTALLED_SYSTEMWIDE;
                else
                    toInstall.Add(font);
            }
            if (toInstall.Count == 0)
            {
                return;
            }

            string batchFile = Path.GetTempPath() + "installFonts.bat";
            // For each font, the batch copies the file into the fonts folder and then registers
            // its bare file name in HKLM. /Y and /f suppress prompts, which the hidden window
            // could not answer.
            File.WriteAllText(batchFile, string.Concat(toInstall.Select(font =>
                $"copy /Y {BatchQuoted(font.TempFontFilePath)} {BatchQuoted(Path.Join(systemFonts, font.FontFileName))}\n"
                + $"reg add \"HKLM\\{LauncherConstants.FONTS_REGISTRY_KEY}\" /v {BatchQuoted(font.RegistryKey)} /t REG_SZ /d {BatchQuoted(font.FontFileName)} /f\n"))
                + "exit");
            // Verb "runas" with shell execution triggers the UAC prompt. A refused prompt surfaces
            // as the Win32Exception caught below.
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = batchFile,
                Verb = "runas"
            };

            log.InfoFormat("System-wide installation of {0} fonts started", toInstall.Count);
            try
            {
                using Process? process = Process.Start(startInfo);
                // Waits at most 600000 ms, which is 10 minutes. Afterwards the outcome is read
                // from the registry in every case.
                process?.WaitForExit(600000);
            }
            catch (Win32Exception e)
            {
                log.Error("System-wide installation of fonts was refused or failed", e);
            }

            // The batch's exit code is not used. Each font is checked again in HKLM, so a refused
            // prompt, a timeout or a failed line leaves NOT_INSTALLED.
            foreach (FontInstallInfo font in toInstall)
            {
                if (SystemVersion(font) == font.FontVersion)
                {
                    font.Status = FontInstallStatus.ALREADY_INSTALLED_SYSTEMWIDE;
                    font.RegistryValue = font.FontFileName;
                }
                else
                {
                    font.Status = FontInstallStatus.NOT_INSTALLED;
                }
            }
        }

        /// <summary>
        /// Quotes a value for a batch file: cmd.exe sees it as one quoted text, with no variable or line break.
        /// </summary>
        private static string BatchQuoted(string value)
        {
            // Doubling "%" stops variable expansion, doubling '"' keeps the quoting intact, and
            // removing CR/LF keeps the value on one line. For example, a%b"c becomes "a%%b""c".
            return "\"" + value.Replace("%", "%%").Replace("\"", "\"\"").Replace("\r", "").Replace("\n", "") + "\"";
        }
    }
}

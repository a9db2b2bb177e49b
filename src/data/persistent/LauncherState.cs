/*
 * Holds the launcher's persistent state as a lazily created singleton loaded from a JSON file. On
 * first access, Instance deserializes the file, drops rich-client entries whose directories are
 * gone, seeds known servers once, trims them to the configured cap and saves if anything changed.
 * Rich-client installations are keyed by server URL, and CosimaServerUrl selects the entry that
 * the active-server methods use. Mutating methods lock the instance and end by calling WriteState.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Launcher.util;
using log4net;
using System;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Launcher.http;
using Launcher.data.transfer;
using Launcher.data.fonts;

namespace Launcher.data.persistent
{
    internal class LauncherState : INotifyPropertyChanged
    {
        [JsonIgnore] private static readonly ILog log = LogManager.GetLogger(typeof(LauncherState));
        [JsonIgnore] private static readonly object padlock = new object();
        /// <summary>
        /// The path WriteState always writes to; LoadState reads from it only when no override is
        /// set.
        /// </summary>
        [JsonIgnore] private static readonly string stateFilePath = Paths.PATH_LAUNCHER_STATE;
        [JsonIgnore] private static LauncherState SingletonInstance;

        public string CosimaServerUrl { get; set; } = "";
        public bool ReconnectToLastConnectedServer { get; set; } = true;
        public string LauncherLanguage { get; set; }
        [JsonIgnore]
        public string StartupLauncherLanguage { get; set; }
        [JsonIgnore]
        public bool LanguageOverride { get; set; }

        /// <summary>
        /// Keyed by server URL. Each value's installation hash maps to a directory through
        /// Paths.GetInstallationPath.
        /// </summary>
        public Dictionary<string, RichClientInstallation> InstalledRichclients { get; set; } =
            new Dictionary<string, RichClientInstallation>();

        public bool AutoContinue { get; set; } = true;

        /// <summary>
        /// Kept newest LastAccess first by the loader and AddKnownServer, so removing from the end
        /// drops the least recently used servers.
        /// </summary>
        public List<KnownCosimaServer> KnownCosimaServers { get; set; } = new List<KnownCosimaServer>();
        public AdvancedSettings AdvancedSettings { get; set; } = new AdvancedSettings();
        public List<ThirdPartyInstallation> ThirdPartyInstallations { get; set; } = new List<ThirdPartyInstallation>();
        public FontsInstallation FontsInstallation { get; set; }
        public AuthenticationSettings AuthenticationSettings { get; set; } = new AuthenticationSettings();

        [JsonIgnore]
        public static bool AllXmaxVersionsAllowed { get; set; } = false;

        private ProxySettings proxySettings;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ProxySettings ProxySettings
        {
            get => proxySettings;
            set
            {
                // Raises PropertyChanged only when the new value differs by ProxySettings.Equals,
                // and null replaced by null counts as no change. For example, assigning an equal
                // but separate instance does nothing.
                if (proxySettings?.Equals(value) ?? value == null)
                    return;
                proxySettings = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProxySettings)));
            }
        }

        /// <summary>
        /// Serialized so that seeding known servers from rich-client entries happens once per state
        /// file.
        /// </summary>
        public bool KnownCosimaServersInitialized { get; set; }

        /// <summary>
        /// Cache behind CosimaServerInfo. As a field, it is skipped by System.Text.Json's default
        /// options.
        /// </summary>
        internal CosimaServerInfo cosimaServerInfo;

        [JsonIgnore]
        public CosimaServerInfo CosimaServerInfo
        {
            get
            {
                // Fetched from the server by blocking on the async call at first read, then
                // reused. A null result is fetched again on the next read.
                if (cosimaServerInfo == null)
                    cosimaServerInfo = LauncherHttpClient.GetCosimaServerInfo().GetAwaiter().GetResult();
                return cosimaServerInfo;
            }
        }

        [JsonIgnore]
        private static string stateFilePathOverride = null;

        /// <summary>
        /// Affects only LoadState, so it must be set before the first Instance access to have any
        /// effect.
        /// </summary>
        internal static void SetStateFilePathOverride(string stateFilePath)
        {
            stateFilePathOverride = stateFilePath;
        }

        public static LauncherState Instance
        {
            get
            {
                // Locking padlock lets only one thread create the singleton. If the file is
                // missing or fails to parse, a default state is used, and it is not written until
                // a mutating call saves it.
                lock (padlock)
                {
                    if (SingletonInstance == null)
                    {
                        var loadedState = LoadState();
                        if (loadedState != null)
                        {
                            SingletonInstance = loadedState;
                        }
                        else
                        {
                            SingletonInstance = new LauncherState
                                { InstalledRichclients = new Dictionary<string, RichClientInstallation>() };
                        }
                    }

                    return SingletonInstance;
                }
            }
        }

        /// <summary>
        /// Synchronized locks on this instance. Serializes with default options, so public
        /// properties are written and JsonIgnore members and fields are left out.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void WriteState()
        {
            var content = JsonSerializer.Serialize(this);
            File.WriteAllText(stateFilePath, content, Encoding.UTF8);
            log.InfoFormat("Updated {0}", Paths.FILENAME_LAUNCHER_STATE);
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, which is separate from the instance
        /// lock used by WriteState.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static LauncherState LoadState()
        {
            var path = stateFilePathOverride ?? stateFilePath;
            if (File.Exists(path))
            {
                var content = File.ReadAllText(path, Encoding.UTF8);
                log.InfoFormat("Reading {0}", Paths.FILENAME_LAUNCHER_STATE);
                // Loading from an override path always forces a save, and WriteState sends that
                // save to the default path, not the override.
                var writeRequired = stateFilePathOverride != null;

                LauncherState state;
                try
                {
                    state = JsonSerializer.Deserialize<LauncherState>(content);
                }
                catch (JsonException e)
                {
                    log.Error($"Could not parse {Paths.FILENAME_LAUNCHER_STATE}", e);
                    return null;
                }

                // Deserialize gives null for a document that is the literal null, and that result
                // is returned without a save.
                if (state != null)
                {
                    writeRequired |= UpdateLoadedState(state);
                    if (writeRequired)
                        state.WriteState();
                }

                return state;
            }

            return null;
        }

        private static bool UpdateLoadedState(LauncherState state)
        {
            var updated = false;
            foreach (var pair in state.InstalledRichclients)
            {
                var checkPath = Paths.GetInstallationPath(pair.Value.InstallationHash);
                if (!Directory.Exists(checkPath))
                {
                    updated = true;
                    state.InstalledRichclients.Remove(pair.Key);
                    log.InfoFormat("Removed Rich Client entry for not existing directory '{0}'", checkPath);
                }
            }

            // Runs once per file: it adds one known server per rich-client URL, with the URL as
            // its label, removes duplicates by URL and label, sorts newest first and sets the
            // flag.
            if (!state.KnownCosimaServersInitialized)
            {
                state.KnownCosimaServersInitialized = true;
                state.InstalledRichclients.Keys.ToList()
                    .ForEach(x => state.KnownCosimaServers.Add(new KnownCosimaServer(x, x, DateTime.Now)));
                state.KnownCosimaServers = state.KnownCosimaServers.Distinct().ToList();
                state.KnownCosimaServers.Sort((x, y) => y.LastAccess.CompareTo(x.LastAccess));
                updated = true;
            }

            // ensure that a min of 0 is kept
            state.AdvancedSettings.MaxNumberCosimaServerEntries = int.Max(0, state.AdvancedSettings.MaxNumberCosimaServerEntries);
            if (state.KnownCosimaServers.Count > state.AdvancedSettings.MaxNumberCosimaServerEntries)
            {
                // For example, 12 servers with a cap of 10 removes the last 2 entries, which are
                // the least recently used in newest-first order.
                var numServersToRemove = state.KnownCosimaServers.Count - state.AdvancedSettings.MaxNumberCosimaServerEntries;
                log.DebugFormat("There are more than {0} known servers, removing {1} least recently used", state.AdvancedSettings.MaxNumberCosimaServerEntries, numServersToRemove);
                state.KnownCosimaServers.RemoveRange(state.KnownCosimaServers.Count - numServersToRemove, numServersToRemove);
                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// Stores the entry under the active server URL, replacing any earlier entry for that URL,
        /// then saves.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddRichclientInstallation(string richclientName, string installationHash, DateTime? LastModified)
        {
            var entry = new LauncherState.RichClientInstallation(richclientName, installationHash, LastModified);
            InstalledRichclients[CosimaServerUrl] = entry;
            log.InfoFormat("Add new [url]:[installation]-tuple '{0}':'{1}'", CosimaServerUrl, entry);
            WriteState();
        }

        public string? GetInstallationHashForActiveCosimaServerUrl()
        {
            return GetInstallationHashForCosimaServerUrl(CosimaServerUrl);
        }

        private string? GetInstallationHashForCosimaServerUrl(string cosimaServerUrl)
        {
            InstalledRichclients.TryGetValue(cosimaServerUrl, out LauncherState.RichClientInstallation rcInst);
            if (rcInst != null)
            {
                return rcInst.InstallationHash;
            }

            return null;
        }

        /// <summary>
        /// Gives null when the active URL has no rich-client entry.
        /// </summary>
        public DateTime? GetLastModifiedForActiveCosimaServerUrl()
        {
            InstalledRichclients.TryGetValue(CosimaServerUrl, out LauncherState.RichClientInstallation rcInst);
            if (rcInst != null)
            {
                return rcInst.LastModified;
            }

            return default;
        }

        /// <summary>
        /// Searches the entries of every server, not only the active one. A null hash gives false.
        /// </summary>
        public bool InstallationHashesContainsActiveInstallationHash(string installationHash)
        {
            return installationHash != null && InstalledRichclients.Any(rc =>
            {
                return rc.Value.InstallationHash.Equals(installationHash);
            });
        }

        /// <summary>
        /// Returns the stored list itself, not a copy.
        /// </summary>
        public List<KnownCosimaServer> GetKnownServers()
        {
            return KnownCosimaServers;
        }

        /// <summary>
        /// If an entry with this URL and a label equal to the URL exists, only its LastAccess is
        /// refreshed. Otherwise, when the list is at the cap, the last and oldest entry is dropped
        /// before adding. With a cap of 0, the list still keeps the newest server. The list is then
        /// re-sorted and saved.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddKnownServer(string cosimaServerUrl)
        {
            log.DebugFormat("Adding {0} as known server", cosimaServerUrl);
            var newServer = new KnownCosimaServer(cosimaServerUrl, cosimaServerUrl, DateTime.Now);
            if (newServer != null)
            {
                if (KnownCosimaServers.Contains(newServer))
                {
                    log.DebugFormat("Known server '{0}' already exists, updating LastAccess", newServer);
                    var existingServer = KnownCosimaServers.Find(x => x.Equals(newServer));
                    if (existingServer != null)
                        existingServer.LastAccess = DateTime.Now;
                }
                else
                {
                    if (KnownCosimaServers.Count > 0 && KnownCosimaServers.Count >= AdvancedSettings.MaxNumberCosimaServerEntries)
                    {
                        log.DebugFormat("There are more than {0} known servers, removing least recently used", AdvancedSettings.MaxNumberCosimaServerEntries);
                        KnownCosimaServers.RemoveAt(KnownCosimaServers.Count - 1);
                    }

                    KnownCosimaServers.Add(newServer);
                }

                KnownCosimaServers.Sort((x, y) => y.LastAccess.CompareTo(x.LastAccess));
                WriteState();
            }
        }

        /// <summary>
        /// Clears the active URL if it is the one being removed, then deletes the server's
        /// rich-client directory and entry and then its WebView2 profile. A failed deletion is
        /// logged and does not stop the later steps, and the state is saved either way.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveKnownServer(KnownCosimaServer knownCosimaServer)
        {
            if (knownCosimaServer != null)
            {
                log.InfoFormat("Removing COSIMA server {0} as known server", knownCosimaServer.Url);
                if (knownCosimaServer.Url.Equals(CosimaServerUrl))
                    CosimaServerUrl = "";
                KnownCosimaServers.Remove(knownCosimaServer);
                var installationHash = GetInstallationHashForCosimaServerUrl(knownCosimaServer.Url);
                if (installationHash != null)
                {
                    log.InfoFormat("Found rich client installation {0} for removed server {1}. Trying to remove rich client...", installationHash, knownCosimaServer.Url);
                    try
                    {
                        var path = Paths.GetInstallationPath(installationHash);
                        if (Directory.Exists(path))
                            Directory.Delete(path, true);
                        // Reached only after the directory is deleted or found absent, so a failed
                        // delete leaves the entry in place.
                        InstalledRichclients.Remove(knownCosimaServer.Url);
                    }
                    catch (Exception e)
                    {
                        log.Error("Error removing obsolete rich client " + installationHash, e);
                    }
                }

                var webView2ProfilePath = Paths.GetWebView2ProfilePath(knownCosimaServer.Url);
                try
                {
                    if (Directory.Exists(webView2ProfilePath))
                    {
                        log.InfoFormat("Found web view 2 profile {0} for removed server {1}. Trying to remove profile...", webView2ProfilePath, knownCosimaServer.Url);
                        Directory.Delete(webView2ProfilePath, true);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Error removing obsolete webview2 profile " + webView2ProfilePath, e);
                }


                WriteState();
            }
        }

        public bool AreFontsInstalled(string newContentHash)
        {
            // True only when a recorded installation has the same content hash and a success time.
            return FontsInstallation != null && FontsInstallation.ContentHash.Equals(newContentHash) &&
                   FontsInstallation.FontsSuccessfullyInstalledTime != null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateFontsInstallation(FontsInstallation newFontsInstallation)
        {
            this.FontsInstallation = newFontsInstallation;
            WriteState();
        }

        public bool IsThirdPartySoftwareVersionInstalled(string id, string etag)
        {
            // Matches both the id and the ETag, so a changed download file counts as not
            // installed.
            return ThirdPartyInstallations.Any(installation => installation.Id == id && installation.DownloadFileEtag == etag);
        }
        
        public ThirdPartyInstallation? GetInstalledThirdPartySoftware(string id)
        {
            return ThirdPartyInstallations.Find(installation => installation.Id == id);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddOrUpdateThirdPartySoftwareInstallation(ThirdPartyInstallation? newInstallation)
        {
            if (newInstallation != null)
            {
                var existingInstallationIndex = ThirdPartyInstallations.FindIndex(i => i.Id == newInstallation.Id);
                if(existingInstallationIndex >= 0)
                    ThirdPartyInstallations[existingInstallationIndex] = newInstallation;
                else
                    ThirdPartyInstallations.Add(newInstallation);
                WriteState();
            }
        }

        /// <summary>
        /// As a positional record, it compares by value across all three fields.
        /// </summary>
        public record RichClientInstallation(string? RichclientName, string InstallationHash, DateTime? LastModified);
    }
}

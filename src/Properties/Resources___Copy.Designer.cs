namespace Launcher.Properties {
    using System;
    
    
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources___Copy {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources___Copy() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Launcher.Properties.Resources - Copy", typeof(Resources___Copy).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Close ähnelt.
        /// </summary>
        public static string CloseButtonLabel {
            get {
                return ResourceManager.GetString("CloseButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Back ähnelt.
        /// </summary>
        public static string CommonLabelBack {
            get {
                return ResourceManager.GetString("CommonLabelBack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} MB of {1} MB - ETA: {2} ähnelt.
        /// </summary>
        public static string DownloadingText {
            get {
                return ResourceManager.GetString("DownloadingText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &lt;a href=&quot;https://localhost:49081/cms-web&quot;&gt;https://localhost:49081/cms-web&lt;/a&gt; ähnelt.
        /// </summary>
        public static string EnterCosimaServerUrlLabel {
            get {
                return ResourceManager.GetString("EnterCosimaServerUrlLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Bad Request ähnelt.
        /// </summary>
        public static string ErrorWhileLoadingTilesBadRequestText {
            get {
                return ResourceManager.GetString("ErrorWhileLoadingTilesBadRequestText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Server did not return an access token ähnelt.
        /// </summary>
        public static string ErrorWhileLoadingTilesEmptyAccessTokenText {
            get {
                return ResourceManager.GetString("ErrorWhileLoadingTilesEmptyAccessTokenText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Something went wrong loading your tiles ähnelt.
        /// </summary>
        public static string ErrorWhileLoadingTilesErrorText {
            get {
                return ResourceManager.GetString("ErrorWhileLoadingTilesErrorText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The server did not provide a tile list with a valid format ähnelt.
        ///Additional information: {0} ähnelt.
        /// </summary>
        public static string ErrorWhileLoadingTilesJsonExceptionText {
            get {
                return ResourceManager.GetString("ErrorWhileLoadingTilesJsonExceptionText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No Active License ähnelt.
        /// </summary>
        public static string ErrorWhileLoadingTilesNoLicenseText {
            get {
                return ResourceManager.GetString("ErrorWhileLoadingTilesNoLicenseText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Tiles not found ähnelt.
        /// </summary>
        public static string ErrorWhileLoadingTilesNotFoundText {
            get {
                return ResourceManager.GetString("ErrorWhileLoadingTilesNotFoundText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Couldn&apos;t load tiles ähnelt.
        /// </summary>
        public static string ErrorWhileLoadingTilesTitle {
            get {
                return ResourceManager.GetString("ErrorWhileLoadingTilesTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Extracting richclient..... ähnelt.
        /// </summary>
        public static string ExtractingText {
            get {
                return ResourceManager.GetString("ExtractingText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sign in to ähnelt.
        /// </summary>
        public static string HeaderAuthenticationView {
            get {
                return ResourceManager.GetString("HeaderAuthenticationView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die  Enter URL of your CoSimA Server ähnelt.
        /// </summary>
        public static string HeaderConnectToCosimaServerView {
            get {
                return ResourceManager.GetString("HeaderConnectToCosimaServerView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Start Launcher ähnelt.
        /// </summary>
        public static string HeaderTilesView {
            get {
                return ResourceManager.GetString("HeaderTilesView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No Launcher Tiles found for your account.
        /// </summary>
        public static string LauncherTilesEmptyText {
            get {
                return ResourceManager.GetString("LauncherTilesEmptyText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No tiles found ähnelt.
        /// </summary>
        public static string LauncherTilesEmptyTitle {
            get {
                return ResourceManager.GetString("LauncherTilesEmptyTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Failed to load available tiles ähnelt.
        /// </summary>
        public static string LoadTilesErrorText {
            get {
                return ResourceManager.GetString("LoadTilesErrorText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Load tiles failed ähnelt.
        /// </summary>
        public static string LoadTilesErrorTitle {
            get {
                return ResourceManager.GetString("LoadTilesErrorTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Logout ähnelt.
        /// </summary>
        public static string LogoutButtonTitle {
            get {
                return ResourceManager.GetString("LogoutButtonTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Cosima stopped to fetch your right for this project.
        ///Please wait a minute and log in again.
        ///If this problem persist please contact you DORDAVIO contact person. ähnelt.
        /// </summary>
        public static string MissingProjectConfigErrorText {
            get {
                return ResourceManager.GetString("MissingProjectConfigErrorText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Missing Project Config ähnelt.
        /// </summary>
        public static string MissingProjectConfigErrorTitle {
            get {
                return ResourceManager.GetString("MissingProjectConfigErrorTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Based on your current assignment no tiles are provided. Please contact your administrator. ähnelt.
        /// </summary>
        public static string NoTilesText {
            get {
                return ResourceManager.GetString("NoTilesText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die OK ähnelt.
        /// </summary>
        public static string OkButtonLabel {
            get {
                return ResourceManager.GetString("OkButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Cannot adapt client side conntection settings ähnelt.
        /// </summary>
        public static string PatchingConnectionSettingsFailedText {
            get {
                return ResourceManager.GetString("PatchingConnectionSettingsFailedText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Error while updating local client settings ähnelt.
        /// </summary>
        public static string PatchingConnectionSettingsFailedTitle {
            get {
                return ResourceManager.GetString("PatchingConnectionSettingsFailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Refresh ähnelt.
        /// </summary>
        public static string RefreshButtonTitle {
            get {
                return ResourceManager.GetString("RefreshButtonTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reset ähnelt.
        /// </summary>
        public static string ResetCosimaServerUrlButtonLabel {
            get {
                return ResourceManager.GetString("ResetCosimaServerUrlButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reset CoSimA Server URL ähnelt.
        /// </summary>
        public static string ResetCosimaServerUrlButtonToolTip {
            get {
                return ResourceManager.GetString("ResetCosimaServerUrlButtonToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Update ähnelt.
        /// </summary>
        public static string RestartDialogAffirmativeButtonText {
            get {
                return ResourceManager.GetString("RestartDialogAffirmativeButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die To retrieve the updates, the application must be restarted. Continue? ähnelt.
        /// </summary>
        public static string RestartDialogMessage {
            get {
                return ResourceManager.GetString("RestartDialogMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Cancel ähnelt.
        /// </summary>
        public static string RestartDialogNegativeButtonText {
            get {
                return ResourceManager.GetString("RestartDialogNegativeButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Update available ähnelt.
        /// </summary>
        public static string RestartDialogTitle {
            get {
                return ResourceManager.GetString("RestartDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Failed to download DORDAVIO client: {0} ähnelt.
        /// </summary>
        public static string RichclientDownloadFailedText {
            get {
                return ResourceManager.GetString("RichclientDownloadFailedText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Failed to update / check DORDAVIO client ähnelt.
        /// </summary>
        public static string RichclientDownloadFailedTitle {
            get {
                return ResourceManager.GetString("RichclientDownloadFailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Executable of currently installed version of DORDAVIO cannot be determined unambiguously. Removing current DORDAVIO client and installing new version will be done now.
        ///If you have unsaved data save in your DORDAVIO please do it now ähnelt.
        /// </summary>
        public static string RichclientExecutableNotUniqueText {
            get {
                return ResourceManager.GetString("RichclientExecutableNotUniqueText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Cannot determine versions of DORDAVIO client ähnelt.
        /// </summary>
        public static string RichclientExecutableNotUniqueTitle {
            get {
                return ResourceManager.GetString("RichclientExecutableNotUniqueTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die DORDAVIO is still running. After updating or downloading DORDAVIO you have to restart your application manually.
        /// 
        ///If you have unsaved data save in your application please do it now, close your applications and confirm by clicking OK to continue update process.
        /// 
        ///Otherwise click on Cancel to abort.
        ///
        ///Additional restart just removes application from memory, no configuration will be lost ähnelt.
        /// </summary>
        public static string RichclientRunningWarningUpdateText {
            get {
                return ResourceManager.GetString("RichclientRunningWarningUpdateText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die DORDAVIO is running ähnelt.
        /// </summary>
        public static string RichclientRunningWarningUpdateTitle {
            get {
                return ResourceManager.GetString("RichclientRunningWarningUpdateTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die DORDAVIO is still running. It is expected that DORDAVIO is outdated for the configured version of CoSimA.
        /// 
        ///If you have unsaved data save in your application please do it now, close your applications and confirm by clicking Update Now to continue update process.
        /// 
        ///Otherwise click on Run Current to start with an outdated version of DORDAVIO. Expect inconsistencies and errors during work.
        ///
        ///Additional restart just removes DORDAVIO from memory, no configuration will be lost ähnelt.
        /// </summary>
        public static string RichclientRunningWarningXmaxVersionIncompatibleText {
            get {
                return ResourceManager.GetString("RichclientRunningWarningXmaxVersionIncompatibleText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die DORDAVIO is running / outdated for configured CoSimA version ähnelt.
        /// </summary>
        public static string RichclientRunningWarningXmaxVersionIncompatibleTitle {
            get {
                return ResourceManager.GetString("RichclientRunningWarningXmaxVersionIncompatibleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Settings ähnelt.
        /// </summary>
        public static string SettingsButtonLabel {
            get {
                return ResourceManager.GetString("SettingsButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Settings ähnelt.
        /// </summary>
        public static string SettingsButtonTooltip {
            get {
                return ResourceManager.GetString("SettingsButtonTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die CoSimA Server URL ähnelt.
        /// </summary>
        public static string SettingsCosimaServerUrlText {
            get {
                return ResourceManager.GetString("SettingsCosimaServerUrlText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SETTINGS ähnelt.
        /// </summary>
        public static string SettingsHeaderText {
            get {
                return ResourceManager.GetString("SettingsHeaderText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Language ähnelt.
        /// </summary>
        public static string SettingsLanguageText {
            get {
                return ResourceManager.GetString("SettingsLanguageText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Version ähnelt.
        /// </summary>
        public static string SettingsVersionText {
            get {
                return ResourceManager.GetString("SettingsVersionText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Open logs ähnelt.
        /// </summary>
        public static string ShowLogsFolderButtonText {
            get {
                return ResourceManager.GetString("ShowLogsFolderButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Submit ähnelt.
        /// </summary>
        public static string SubmitButtonTitle {
            get {
                return ResourceManager.GetString("SubmitButtonTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Waiting for successful login in your default browser.
        ///Please follow the instructions.
        ///After successful login you can return to launcher. ähnelt.
        /// </summary>
        public static string SystemBrowserLoginPrompt {
            get {
                return ResourceManager.GetString("SystemBrowserLoginPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} is available ähnelt.
        /// </summary>
        public static string UpdateAvailableText {
            get {
                return ResourceManager.GetString("UpdateAvailableText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Start current ähnelt.
        /// </summary>
        public static string UpdateWarningCancelLabel {
            get {
                return ResourceManager.GetString("UpdateWarningCancelLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Start current (Outdated) ähnelt.
        /// </summary>
        public static string UpdateWarningStartCurrentLabel {
            get {
                return ResourceManager.GetString("UpdateWarningStartCurrentLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die New version {0} of DORDAVIO is available.
        ///
        ///Current installed version is {1}.
        ///
        ///Based on your DORDAVIO version there are different ways to deal with the install of an update.
        ///
        ///Click on Update Now to update DORDAVIO (recommended). The download and update process of DORDAVIO will restart your application.
        ///
        ///Click on Start current to start with currently installed version of DORDAVIO (not recommended). In this case DORDAVIO can be updated later at your conv [Rest der Zeichenfolge wurde abgeschnitten]&quot;; ähnelt.
        /// </summary>
        public static string UpdateWarningText {
            get {
                return ResourceManager.GetString("UpdateWarningText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die DORDAVIO Update Available ähnelt.
        /// </summary>
        public static string UpdateWarningTitle {
            get {
                return ResourceManager.GetString("UpdateWarningTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Update now ähnelt.
        /// </summary>
        public static string UpdateWarningUpdateNowLabel {
            get {
                return ResourceManager.GetString("UpdateWarningUpdateNowLabel", resourceCulture);
            }
        }
    }
}

/*
 * Holds the station's settings and persists them as indented JSON in config.json beside the
 * executable. LoadLocalConfig reads that file, or writes one with the defaults below when none
 * exists. LoadRemoteConfigAsync then overlays server-supplied settings on the loaded instance,
 * writes its AppJson payload to apps.json and saves. The station ID, MAC and portal URL keep their
 * local values through a remote refresh. Save is the one write path, and it shows failures in a
 * message box instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStation
{
    public class AppConfig
    {
        public string PortalUrl { get; set; } = "https://app.portal.example";
        /// <summary>
        /// AdminUsername is internal and lacks JsonInclude, so System.Text.Json neither writes it
        /// to config.json nor reads it back; its value exists only in memory.
        /// </summary>
        internal string AdminUsername { get; set; } = "";
        [JsonInclude]
        internal string AdminPassword { get; set; } = "";
        public string LocalUrl { get; set; } = "https://login.hotspot.example";
        public int LocalPort { get; set; } = 50050;
        public int StartMode { get; set; } = 1;
        public string StartURL { get; set; } = "https://google.com";
        public string StationId { get; set; } = "";
        public string StationMAC { get; set; } = "";
        /// <summary>
        /// Comma-separated executable names with no spaces, held as one string and replaced as a
        /// whole by a remote refresh.
        /// </summary>
        public string ProcessExclusions { get; set; } = "explorer.exe,winlogon.exe,csrss.exe,lsass.exe,services.exe,svchost.exe,wininit.exe,fontdrvhost.exe,dwm.exe,sihost.exe,ctfmon.exe,rundll32.exe,taskhostw.exe,conhost.exe,nortonui.exe,netcoredbg.exe,Windsurf.exe,devenv.exe,dotnet.exe,chrome.exe,dopus.exe,msvsmon.exe,ssms.exe,taskmgr.exe,skype.exe,viber.exe";
        public string DisallowedWindows { get; set; } = "";
        public string DisallowedApps { get; set; } = "";
        public string ConfigName { get; set; } = "";
        public bool AutoClose { get; set; }
        /// <summary>
        /// Raw JSON text, not parsed here; LoadRemoteConfigAsync writes the remote copy as-is to
        /// apps.json instead of assigning it to this property.
        /// </summary>
        public string AppJson { get; set; } = "{}";
        public bool AutoStart { get; set; }
        public int InactivityTimeout { get; set; }

        // Refill / postpaid overlay button configuration (mirrored from server config)
        public int? RefillPlanId { get; set; }
        public string RefillOfferText { get; set; } = "EXTEND TIME ?";
        public int? RefillPosition { get; set; } = 2;

        private static string GetConfigPath()
        {
            // Config is stored next to the application
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(currentDir, "config.json");
        }
        
        /// <summary>
        /// Looks beside the running assembly first, then falls back to a Release publish folder
        /// under the executable's directory; the fallback path is returned even if that file does
        /// not exist either.
        /// </summary>
        private string GetPublishedExePath()
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudStation.exe");
            
            // If not found in base directory, check Release build output  
            if (!File.Exists(exePath))
            {
                string debugPath = Path.GetDirectoryName(Application.ExecutablePath);
                exePath = Path.Combine(debugPath, "bin", "Release", "net6.0-windows", "win-x64", "CloudStation.exe");
            }
            
            return exePath;
        }
        
        private string GetDefaultInstallPath()
        {
            // Standard install location
            return Path.Combine("C:", "Welnozo", "Cloud Station", "CloudStation.exe");
        }

        /// <summary>
        /// With no file, a default instance is created and saved so the next start finds one. With
        /// an unreadable or malformed file, defaults are returned but the file is left as it is, so
        /// a corrupt config is not overwritten here. Deserialize returns null for the literal JSON
        /// null, which is why the null fallback is there.
        /// </summary>
        public static AppConfig LoadLocalConfig()
        {
            string configPath = GetConfigPath();
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                }
                catch (Exception)
                {
                    return new AppConfig();
                }
            }
            else
            {
                // Create default config
                var defaultConfig = new AppConfig();
                defaultConfig.Save();
                return defaultConfig;
            }
        }

        /// <summary>
        /// Returns false on an empty URL, a non-success status, a null body, or any exception, such
        /// as a network error, the 30-second timeout, bad JSON or a failed apps.json write. Returns
        /// true once Save is called. Save handles its own errors, so true does not guarantee that
        /// config.json was written.
        /// </summary>
        public async Task<bool> LoadRemoteConfigAsync(string configUrl)
        {
            if (string.IsNullOrEmpty(configUrl)) return false;

            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);
                var response = await client.GetAsync(configUrl);
                
                if (!response.IsSuccessStatusCode) return false;

                string json = await response.Content.ReadAsStringAsync();
                // Properties absent from the remote JSON keep their initializer defaults on
                // remoteConfig, for example RefillOfferText becomes "EXTEND TIME ?". Those
                // defaults then overwrite the local values below. Property-name matching is
                // case-sensitive by default.
                var remoteConfig = JsonSerializer.Deserialize<AppConfig>(json);
                if (remoteConfig == null) return false;

                // Preserve station-specific values (these are set per-PC, not from remote config)
                string currentStationId = this.StationId;
                string currentStationMAC = this.StationMAC;
                string currentPortalUrl = this.PortalUrl;

                // Update all settings from remote config
                DisallowedWindows = remoteConfig.DisallowedWindows;
                DisallowedApps = remoteConfig.DisallowedApps;
                AutoClose = remoteConfig.AutoClose;
                ProcessExclusions = remoteConfig.ProcessExclusions;
                StartURL = remoteConfig.StartURL;
                StartMode = remoteConfig.StartMode;
                AdminPassword = remoteConfig.AdminPassword;
                InactivityTimeout = remoteConfig.InactivityTimeout;
                ConfigName = remoteConfig.ConfigName;
                AutoStart = remoteConfig.AutoStart;
                RefillPlanId = remoteConfig.RefillPlanId;
                RefillOfferText = remoteConfig.RefillOfferText;
                RefillPosition = remoteConfig.RefillPosition;

                // Save apps config
                string appsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apps.json");
                // Runs before Save. If this write throws, the in-memory settings have already
                // changed, config.json is not rewritten, and the method returns false.
                File.WriteAllText(appsPath, remoteConfig.AppJson);

                // Restore station-specific values
                StationId = currentStationId;
                StationMAC = currentStationMAC;
                PortalUrl = currentPortalUrl;

                Save();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                // Rewrites the whole file on every call, using the same path that LoadLocalConfig
                // reads.
                File.WriteAllText(GetConfigPath(), json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

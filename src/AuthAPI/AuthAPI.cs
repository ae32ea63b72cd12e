/*
 * Tracks one app's licence lease: LeaseManager downloads a lease from the licensing API and stores
 * it per product UUID. It verifies the lease's signed JWT proof against an RSA public key, then
 * exposes the resulting LeaseState, client name and capability map, raising change notifications.
 * SetupCommon has to run before CheckLicense, because it builds the settings store, the help
 * entries and the public key that the check relies on. Help entries sit in one observable list
 * that mixes fixed generic entries with per-screen custom ones. Per-app counters and versions live
 * in registry settings, and a small wrapper routes dialog host access through its dispatcher.
 */
using Brimeto.AuthAPI.View;
using Brimeto.Utils;
using Jose;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// NoAuth is the starting value and the fallback for any failed check, while Outdated comes
    /// from an HTTP or lease status of 409.
    /// </summary>
    public enum LeaseState
    {
        NoAuth,
        Outdated,
        Licensed,
        Trial,
        Undetermined
    }
    public static class LeaseStateExtensions
    {
        /// <summary>
        /// Only a verified licence or trial lets an app be used.
        /// </summary>
        public static bool MayUse(this LeaseState state) => state == LeaseState.Licensed || state == LeaseState.Trial;
    }
    /// <summary>
    /// Holds one app's lease, help and settings state, and bindings see LeaseState and
    /// LicenseChecked change through PropertyChanged raised at the end of CheckLicense.
    /// </summary>
    public class LeaseManager : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Public API
        #region Main Properties
        public string Name { get; private set; }
        public string Client { get; private set; }
        public string Uuid { get; private set; }
        public string Version { get; private set; }
        public LeaseState LeaseState { get; private set; }
        /// <summary>
        /// Stays false until CheckLicense completes, and WindowTitle shows the client only after
        /// that.
        /// </summary>
        public bool LicenseChecked { get; protected set; } = false;
        public CMLApplication Application { get; internal set; }

        public AppHelpEntry ActiveAppHelp { get; set; }
        /// <summary>
        /// This is the backing list; AppHelpEntries is a read-only view over this same instance, so
        /// the list is edited in place and never replaced.
        /// </summary>
        public ObservableCollection<AppHelpEntry> MutableAppHelpEntries { get; private set; } = new ObservableCollection<AppHelpEntry>();
        public ReadOnlyObservableCollection<AppHelpEntry> AppHelpEntries { get; private set; }
        /// <summary>
        /// Rebuilt on each SetupCommon call; ResetAppHelpEntries keeps these entries and drops
        /// everything else.
        /// </summary>
        private List<AppHelpEntry> GenericAppHelpEntries { get; set; } = new List<AppHelpEntry>();
        /// <summary>
        /// Resets the help list in place so bindings keep their collection: non-generic entries are
        /// removed, missing generic ones restored, then custom entries and the active entry
        /// appended. Returns the active entry, or a new default Help entry when none is passed.
        /// </summary>
        public AppHelpEntry ResetAppHelpEntries(IEnumerable<AppHelpEntry> customAppHelpEntries = null, AppHelpEntry activeHelpEntry = null)
        {
            // ToArray takes a snapshot first, because removing items while the Where query still
            // enumerates the collection would throw.
            foreach (var appHelpEntry in MutableAppHelpEntries.Where(h => !GenericAppHelpEntries.Contains(h)).ToArray())
            {
                MutableAppHelpEntries.Remove(appHelpEntry);
            }
            foreach (var appHelpEntry in GenericAppHelpEntries.Where(h => !MutableAppHelpEntries.Contains(h)).ToArray())
            {
                MutableAppHelpEntries.Add(appHelpEntry);
            }
            if (customAppHelpEntries != null)
            {
                foreach(var appHelpEntry in customAppHelpEntries)
                {
                    MutableAppHelpEntries.Add(appHelpEntry);
                }
            }
            // Adding the active entry only when absent stops it appearing twice when it was also
            // among the custom entries.
            if (activeHelpEntry != null && !MutableAppHelpEntries.Contains(activeHelpEntry)) {
                MutableAppHelpEntries.Add(activeHelpEntry);
            }
            ActiveAppHelp = activeHelpEntry ?? new AppHelpEntry { Icon = PackIconKind.HelpCircle, Title = Texts.Help };
            return ActiveAppHelp;
        }
        /// <summary>
        /// Filled from the verified JWT's capabilities claim; CapabilityChecks is a read-only view
        /// over this same dictionary.
        /// </summary>
        private Dictionary<string, string> MutableCapabilityChecks { get; set; } = new Dictionary<string, string>();
        public ReadOnlyDictionary<string, string> CapabilityChecks { get; private set; }
        public string PubKeyString { get; private set; }
        /// <summary>
        /// Built from the key JSON in SetupCommon and left unset when no key string is given.
        /// </summary>
        private RSACryptoServiceProvider PubKey { get; set; }
        private JObject PubKeyObject { get; set; }

        [Obsolete("WindowTitle is deprecated in lieu of newer WPF interfaces")]
        public string WindowTitle => LicenseChecked ? $"{Name} v{Version}{(LeaseState == LeaseState.Trial ? " TRIAL" : "")} for {Client}" : $"{Name} v{Version}";

        public override string ToString()
        {
            return $"{Name} v{Version}";
        }
        #endregion
        #endregion

        #region Lease management API
        /// <summary>
        /// Starts with an empty version and no public key; a later SetupCommon call supplies those.
        /// </summary>
        internal LeaseManager(string uuid, string name)
        {
            Uuid = uuid;
            SetupCommon(name, "", null);
        }
        /// <summary>
        /// Can run more than once: the read-only help view is created only on the first call, the
        /// generic entries are rebuilt, and the identity, settings and lease state are reset to an
        /// unregistered NoAuth state.
        /// </summary>
        internal void SetupCommon(string name, string version, string pubKey)
        {
            // Failures while building help entries are swallowed so the name, settings and key
            // below are still set.
            try
            {
                if (AppHelpEntries == null) AppHelpEntries = new ReadOnlyObservableCollection<AppHelpEntry>(MutableAppHelpEntries);
                GenericAppHelpEntries.Clear();
                var appNeedHelp = new AppHelpEntry
                {
                    Icon = PackIconKind.Contacts,
                    ToolTip = Texts.NeedHelpToolTip,
                    Title = Texts.NeedHelp,
                    Action = () => UserStatus.Status.AppNeedHelpCommand.Execute(Application),
                };
                GenericAppHelpEntries.Add(appNeedHelp);
                var appDocs = new AppHelpEntry
                {
                    Icon = PackIconKind.FileQuestionOutline,
                    ToolTip = Texts.DocsToolTip,
                    Title = Texts.Docs,
                    Action = () =>
                    {
                        var app = Application;
                        // The default docs address is a relative path made from the API language
                        // code and Name; an application record with a "docs" URL replaces it.
                        var url = $"/{UserStatus.Status.APILangCode}/{Name}/docs/";
                        if (app?.Urls != null && app.Urls.ContainsKey("docs")) url = app.Urls["docs"];
                        UserStatus.Status.OpenSSOUrlCommand.Execute(url);
                    },
                };
                GenericAppHelpEntries.Add(appDocs);
                ResetAppHelpEntries();
            }
            catch { }

            Name = name;
            Version = version;
            Client = "*Unregistered*";
            Settings = new RegistryHelper(Name);
            LeaseState = LeaseState.NoAuth;
            CapabilityChecks = new ReadOnlyDictionary<string, string>(MutableCapabilityChecks);
            PubKeyString = pubKey;
            if (PubKeyString != null)
            {
                // The key JSON carries base64url-encoded modulus "n" and exponent "e", in the
                // shape of a JSON Web Key.
                PubKeyObject = JObject.Parse(PubKeyString);
                PubKey = new RSACryptoServiceProvider();
                PubKey.ImportParameters(new RSAParameters
                {
                    Modulus = Base64Url.Decode((string)PubKeyObject["n"]),
                    Exponent = Base64Url.Decode((string)PubKeyObject["e"]),
                });
            }
        }


        /// <summary>
        /// Keys the stored lease by product UUID, e.g. "/abc/Lease" for Uuid "abc".
        /// </summary>
        private string RelativeLeasePath => $"/{Uuid}/Lease";

        /// <summary>
        /// Persisted through the licensing product's settings, so the last lease downloaded is
        /// still available after a restart.
        /// </summary>
        internal string LeaseString
        {
            get => UserStatus.LicensingProduct.GetProductSetting(RelativeLeasePath);
            private set => UserStatus.LicensingProduct.SetProductSetting(RelativeLeasePath, value);
        }

        /// <summary>
        /// Requests a new lease, sending the previous proof, and decides the state from the stored
        /// lease's status field. Status 200 needs an RS512 JWT signed by PubKey whose time, issuer,
        /// audience and product UUID claims match. One exception is reported if any occurred, user
        /// status is refreshed, then the state is published.
        /// </summary>
        public async Task<LeaseState> CheckLicense()
        {
            try
            {
                // A failure to set up the startup task is ignored so it cannot block the licence
                // check.
                GlobalInstaller.EnsureStartupTask(true);
            }
            catch
            {
            }

            Exception _ex = null;
            LeaseState state = LeaseState.NoAuth;
            String old_leaseStr = this.LeaseString;
            try
            {
                using (var wc = new WebClient())
                {
                    // On success the new body replaces the stored lease before it is parsed, and a
                    // body that later fails parsing yields NoAuth.
                    this.LeaseString = await wc.DownloadStringTaskAsync(AuthURL(old_leaseStr));
                }
            }
            catch (WebException wex)
            {
                _ex = wex;
                try
                {
                    var response = ((WebException)wex).Response as HttpWebResponse;
                    // 401, 403 and 404 mean the lease is rejected, so both the stored and previous
                    // copies are cleared and the error is not reported. The Outdated set for 409
                    // stays only if no stored lease is parsed below, since that parse assigns the
                    // state again.
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.NotFound:
                            old_leaseStr = null;
                            this.LeaseString = null;
                            _ex = null;
                            break;
                        case HttpStatusCode.Conflict:
                            state = LeaseState.Outdated;
                            break;
                    }
                }
                catch { }

            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            if (this.LeaseString == null && old_leaseStr != null) this.LeaseString = old_leaseStr;


            if (this.LeaseString != null)
            {
                try
                {
                    JObject lease = JObject.Parse(this.LeaseString);

                    // This is the status field inside the lease JSON, not the HTTP status.
                    switch ((int)lease["status"])
                    {
                        case 200:
                            // Verify JWT
                            var lease_proof = (string)lease["lease_proof"];
                            var jwtsettings = new JwtSettings();
                            var payload_str = JWT.Decode(lease_proof, PubKey, JwsAlgorithm.RS512, jwtsettings);
                            var payload = JObject.Parse(payload_str);

                            var now = DateHelper.CurrentTimestamp();
                            // Timestamps allow 108000 units of slack either way. For example, with
                            // now = 1,000,000, exp must be at least 892,000, and iat and nbf at
                            // most 1,108,000. The issuer must equal LicensingHost and the audience
                            // this Uuid.
                            bool valid = now - 108000 <= (double)payload["exp"] && (double)payload["iat"] <= now + 108000 && (double)payload["nbf"] <= now + 108000 &&
                                (string)payload["iss"] == WebClient.LicensingHost && (string)payload["aud"] == Uuid;
                            if (!valid) throw new FormatException("Invaild JWT");
                            var _product = (JObject)payload["product"];
                            string _uuid = (string)_product["uuid"];
                            if (_uuid != Uuid) throw new FormatException("Got wrong UUID");
                            var _client = (JObject)payload["client"];
                            // A missing trial claim counts as a full licence.
                            bool trial = payload["trial"] != null && (bool)payload["trial"];
                            Client = (string)_client["name"];
                            MutableCapabilityChecks.Clear();
                            // A capabilities claim that cannot convert to a string map leaves the
                            // cleared map empty, but the lease still counts as valid.
                            try
                            {
                                if (payload["capabilities"] != null)
                                {
                                    foreach (var kp in payload["capabilities"].ToObject<Dictionary<string, string>>())
                                    {
                                        MutableCapabilityChecks[kp.Key] = kp.Value;
                                    }
                                }
                            }
                            catch { }
                            state = trial ? LeaseState.Trial : LeaseState.Licensed;
                            break;
                        case 409:
                            state = LeaseState.Outdated;
                            break;
                        case 401:
                        case 403:
                        default:
                            state = LeaseState.NoAuth;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _ex = ex;
                    state = LeaseState.NoAuth;
                }
            }

            if (_ex != null)
            {
                this.SendException(_ex);
            }

            try
            {
                // Status is refreshed when it was never initialised or was only read from the
                // registry; failures are ignored so the lease state is still published.
                if (!UserStatus.Status.HasBeenInitialised || UserStatus.Status.ReadFromRegistry) await UserStatus.Status.Update();
            }
            catch { }

            // Both values are assigned before either event fires, so handlers of either event see
            // the final pair.
            LeaseState = state;
            LicenseChecked = true;
            // https://github.com/Fody/PropertyChanged/issues/122
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LeaseState)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenseChecked)));
            return LeaseState;
        }
        private void SendException(Exception ex)
        {
            // Sent without a dialog, the same way as an exception report whose dialog is closed unanswered.
            new ReporterModel { Exception = ex, WindowTitle = $"{Texts.SendException}: {Name}" }.DialogClosing(this, EventArgs.Empty);
        }

        /// <summary>
        /// For Uuid "abc" and Version "1.2" with no old lease, this gives BaseApiURL +
        /// "/get_auth/abc/?v=1.2". A parsable old lease appends "&amp;lease_proof=" and its proof,
        /// while an unparsable one sends no proof.
        /// </summary>
        private string AuthURL(string old_lease = null)
        {
            var lease_proof = "";

            if (!string.IsNullOrWhiteSpace(old_lease))
            {
                try
                {
                    lease_proof = $"&lease_proof={JObject.Parse(old_lease)["lease_proof"]}";
                }
                catch { }
            }
            return UserStatus.BaseApiURL + "/get_auth/" + Uuid + "/?v=" + Version + lease_proof;
        }
        #endregion

        #region Update
        /// <summary>
        /// A non-blank value under the legacy "NORRALIN"-prefixed settings name wins over the
        /// current settings.
        /// </summary>
        public string InstalledVersion
        {
            get
            {
                // For compatibility with apps which haven't yet migrated
                var legacy_settings = new RegistryHelper("NORRALIN" + Name);
                var legacy_version = legacy_settings.GetProductSetting("InstalledVersion");
                if (!string.IsNullOrWhiteSpace(legacy_version)) return legacy_version;

                return Settings.GetProductSetting("InstalledVersion");
            }
            set
            {
                // The comparison goes through the getter, so a value equal to a still-present
                // legacy entry returns early and leaves that entry in place.
                if (InstalledVersion == value) return;
                Settings.SetProductSetting("InstalledVersion", value);
                // A legacy entry would still be read first, so it goes once the version is written.
                var legacy_settings = new RegistryHelper("NORRALIN" + Name);
                if (legacy_settings.GetProductSetting("InstalledVersion") != null) legacy_settings.SetProductSetting("InstalledVersion", null);
            }
        }
        /// <summary>
        /// Returns null when no version can be found. Status is refreshed only when no Application
        /// is attached yet, and any error counts as no version.
        /// </summary>
        public async Task<CandidateVersion> LatestVersion()
        {
            String lv = null;
            bool betaChannel = false;
            try
            {
                if (Application == null) await UserStatus.Status.Update();
                betaChannel = Application?.OnBetaChannel ?? false;
                // The beta channel reads VersionBeta, and all others read Version.
                lv = betaChannel ? Application.VersionBeta : Application.Version; // NOTE that UserStatus.Status.Applications shouldn't be considered a reliable interface
            }
            catch { }

            if (string.IsNullOrWhiteSpace(lv)) return null;

            return new CandidateVersion { Version = lv, Beta = betaChannel };
        }
        /// <summary>
        /// A missing or non-numeric setting reads as 0.
        /// </summary>
        private int GetCounter(string name)
        {
            var cnt_str = Settings.GetProductSetting(name);
            var cnt = 0;
            try
            {
                cnt = int.Parse(cnt_str);
            }
            catch { }
            return cnt;
        }
        /// <summary>
        /// The setter skips the registry write when the value is unchanged; incrementing reads the
        /// counter, adds one, and writes the result back as text.
        /// </summary>
        public int LocalFilesProcessed
        {
            get => GetCounter("LocalFilesProcessed");
            set
            {
                if (this.LocalFilesProcessed == value) return;
                Settings.SetProductSetting("LocalFilesProcessed", value.ToString());
            }
        }
        public int LocalExecutions
        {
            get => GetCounter("LocalExecutions");
            set
            {
                if (this.LocalExecutions == value) return;
                Settings.SetProductSetting("LocalExecutions", value.ToString());
            }
        }
        public RegistryHelper Settings { get; private set; }
        #endregion

        #region Web API
        /// <summary>
        /// Resolves under the roaming application-data folder, ending in Name + ".bundle", e.g.
        /// "Foo.bundle" for Name "Foo".
        /// </summary>
        public String BundleDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins", Name + @".bundle");
        #endregion
    }

    /// <summary>
    /// Wraps a DialogHost, which must be assigned internally before any member here is used.
    /// </summary>
    public class CMLDialogHost
    {
        internal DialogHost DialogHost { get; set; }

        public async Task ShowDialog(object content)
        {
            await DialogHostEx.ShowDialog(DialogHost, content);
        }

        /// <summary>
        /// Reads and writes go through the host's Dispatcher when called from another thread,
        /// because a WPF object may only be touched on the thread that owns it.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (!DialogHost.Dispatcher.CheckAccess())
                {
                    return DialogHost.Dispatcher.Invoke<bool>(() => DialogHost.IsOpen);
                }
                else return DialogHost.IsOpen;
            }
            set
            {
                if (!DialogHost.Dispatcher.CheckAccess())
                {
                    DialogHost.Dispatcher.Invoke<bool>(() => DialogHost.IsOpen = value);
                }
                else
                {
                    DialogHost.IsOpen = value;
                }
            }
        }
    }
}

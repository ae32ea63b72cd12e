/*
 * Models one licensable application built from a licensing-service JSON object and keeps its
 * per-application config packages in step with a server list. UpdateFromJson is the one place that
 * fills the licence, trial, subscription and URL fields from that JSON; DaysLeft, Progress,
 * GUIStatus and the tooltip and icon properties are recomputed on every read from those fields.
 * SyncConfigs fetches the remote name-to-version list and reads the local one. It then deletes
 * local configs that are stale, downloads and unzips those that are missing or changed, and
 * rereads the local state. The beta-channel choice is stored through RegistryHelper under the
 * application's Name and adds a beta query to every config URL.
 */
using GARVANEX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.IO.Compression;
using MaterialDesignThemes.Wpf;
using Brimeto.Utils;

namespace Brimeto.AuthAPI
{
	/// <summary>
	/// The attribute from the PropertyChanged library makes property setters raise PropertyChanged;
	/// the equality guards in each setter skip assignments that change nothing.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
	public class CMLApplication : INotifyPropertyChanged
	{
		#region static data

		/// <summary>
		/// Open-ended subscriptions report this day count so that Progress, which switches to Slice
		/// above 15 days, treats them as far from expiry.
		/// </summary>
		static readonly int OpenEndDaysDefault = 999;
		static readonly string ConfigVersionExtension = ".version";
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		#region Json Application Data
		bool _matches_filter = true;
		public bool MatchesFilter {
			get => _matches_filter;
			internal set {
				if (_matches_filter == value)
					return;
				_matches_filter = value;
			}
		}

		JObject _json_app = null;
		internal JObject JsonApp { 
			get => _json_app;
			set {
				if (object.Equals(_json_app, value))
					return;
				_json_app = value;
			}
		}

		string _name = null;
		public string Name { 
			get => _name;
			protected set {
				if (string.Equals(_name, value, StringComparison.Ordinal)) return;
				_name = value;
			}
		}

		string _description = null;
		public string Description {
			get => _description;
			protected set {
				if (string.Equals(_description, value, StringComparison.Ordinal)) return;
				_description = value;
			}
		}

		string _uuid = null;
		public string Uuid {
			get => _uuid;
			protected set {
				if (string.Equals(_uuid, value, StringComparison.Ordinal)) return;
				_uuid = value;
			}
		}

		string _main_cat = null;
		public string MainCategory {
			get => _main_cat;
			protected set {
				if (string.Equals(_main_cat, value, StringComparison.Ordinal)) return;
				_main_cat = value;
			}
		}

		string _state = null;
		public string State {
			get => _state;
			protected set {
				if (string.Equals(_state, value, StringComparison.Ordinal)) return;
				_state = value;
			}
		}

		string _version = null;
		public string Version {
			get => _version;
			protected set {
				if (string.Equals(_version, value, StringComparison.Ordinal)) return;
				_version = value;
			}
		}

		string _version_beta = null;
		public string VersionBeta {
			get => _version_beta;
			protected set {
				if (string.Equals(_version_beta, value, StringComparison.Ordinal)) return;
				_version_beta = value;
			}
		}

		/// <summary>
		/// The registry is read on every get, with no cached value. With a blank Name the getter is
		/// false and the setter writes nothing. Turning the channel off stores null rather than a
		/// "stable" value.
		/// </summary>
		public bool OnBetaChannel {
			get {
				if (string.IsNullOrWhiteSpace(Name))
					return false;
				return "beta" == new RegistryHelper(Name).GetProductSetting("UpdateChannel");
			}
			set {
				if (OnBetaChannel == value) return;
				if (!string.IsNullOrWhiteSpace(Name))
					new RegistryHelper(Name).SetProductSetting("UpdateChannel", value ? "beta" : null);
			}
		}

		public string UpdateChannelToolTip => OnBetaChannel ? string.Format(View.Texts.OnBetaChannel, "beta") : string.Format(View.Texts.OnStableChannel, "stable");

		string _full_name = null;
		public string FullName {
			get => _full_name;
			protected set {
				if (string.Equals(_full_name, value, StringComparison.Ordinal)) return;
				_full_name = value;
			}
		}

		bool _app_needs_update = false;
		public bool AppNeedsUpdate {
			get => _app_needs_update;
			internal set {
				if (_app_needs_update == value)
					return;
				_app_needs_update = value;
			}
		}

		bool _is_free = false; 
		public bool IsFree {
			get => _is_free;
			protected set {
				if (_is_free == value)
					return;
				_is_free = value;
			}		
		}

		bool _is_available = true; 
		public bool IsAvailable {
			get => _is_available;
			protected set {
				if (_is_available == value)
					return;
				_is_available = value;
			}		
		}

		/// <summary>
		/// Urls wraps this same dictionary, and UpdateFromJson clears and refills it in place, so
		/// Urls shows the new contents without its reference ever changing.
		/// </summary>
		Dictionary<string, string> _mut_urls = new Dictionary<string, string>();
		public Dictionary<string, string> MutableUrls {
			get => _mut_urls;
			protected set {
				if (object.Equals(_mut_urls, value))
					return;
				_mut_urls = value;
			}
		}

		ReadOnlyDictionary<string, string> _urls = null;
		public ReadOnlyDictionary<string, string> Urls {
			get => _urls;
			protected set {
				if (object.Equals(_urls, value))
					return;
				_urls = value;
			}
		}

		public string LogoUrl {
			get {
				if (Urls.ContainsKey("icon") && !string.IsNullOrWhiteSpace(Urls["icon"]))
				{
					if (Urls["icon"].StartsWith("/"))
					{
						return "https://" + WebClient.LicensingHost + Urls["icon"];
					}
					else
						return Urls["icon"];
				}
				else
					return "https://" + WebClient.LicensingHost + "/static/icons/" + Name + ".png";
			}
		}

		string _installer_url = null;
		public string InstallerUrl {
			get => _installer_url;
			private set {
				if (string.Equals(_installer_url, value, StringComparison.Ordinal)) return;
				_installer_url = value;
			}
		}

		bool _is_licensed = false;
		public bool IsLicensed {
			get => _is_licensed;
			protected set {
				if (_is_licensed == value)
					return;
				_is_licensed = value;
			}		
		}

		bool _may_buy = false;
		public bool MayBuy {
			get => _may_buy;
			protected set {
				if (_may_buy == value)
					return;
				_may_buy = value;
			}		
		}

		bool _sub_is_open = false;
		public bool SubscriptionIsOpenEnd {
			get => _sub_is_open;
			protected set {
				if (_sub_is_open == value)
					return;
				_sub_is_open = value;
			}		
		}

		DateTime? _subscr_end = null;
		public DateTime? SubscriptionEnd {
			get => _subscr_end;
			protected set {
				if (object.Equals(_subscr_end, value))
					return;
				_subscr_end = value;
			}
		}

		bool _may_use = false;
		public bool MayUse {
			get => _may_use;
			protected set {
				if (_may_use == value)
					return;
				_may_use = value;
			}		
		}

		bool _is_trial_available = false;
		public bool IsTrialAvailable {
			get => _is_trial_available;
			protected set {
				if (_is_trial_available == value)
					return;
				_is_trial_available = value;
			}		
		}

		bool _is_trial = false;
		public bool IsTrial {
			get => _is_trial;
			protected set {
				if (_is_trial == value)
					return;
				_is_trial = value;
			}		
		}

		DateTime? _trial_expiry = null;
		public DateTime? TrialExpiry {
			get => _trial_expiry;
			protected set {
				if (object.Equals(_trial_expiry, value))
					return;
				_trial_expiry = value;
			}
		}

		/// <summary>
		/// A trial takes its end date from the trial expiry; otherwise the latest subscription end
		/// is used.
		/// </summary>
		public DateTime? MayUseEnd => IsTrial ? TrialExpiry : SubscriptionEnd;

		AppInstallInformation _inst_i = null;
		public AppInstallInformation InstallInformation {
			get => _inst_i;
			protected set {
				if (object.Equals(_inst_i, value))
					return;
				_inst_i = value;
			}
		}
		#endregion

		#region GUI Status

		/// <summary>
		/// The checks run in order and the first match wins, so an app needing an update or a free
		/// app never shows a licence state.
		/// </summary>
		public ApplicationGUIStatus GUIStatus {
			get
			{
				if (AppNeedsUpdate)
					return ApplicationGUIStatus.AppNeedsUpdate;
				else if (IsFree)
					return ApplicationGUIStatus.FreeApp;
				else if (DaysLeft < 0)
					return ApplicationGUIStatus.Unlicensed;
				else if (Progress == LicenseProgressStatus.GetInTouch)
					return ApplicationGUIStatus.GetInTouch;
				else if (IsTrial)
					return ApplicationGUIStatus.Trial;
				else
					return ApplicationGUIStatus.Licensed;
			}
		}

		/// <summary>
		/// TimeSpan.Days truncates toward zero, so 1.9 days left gives 1. An end 20 hours in the
		/// past gives 0 rather than -1. Without MayUse or an end date the result is -1.
		/// </summary>
		public int DaysLeft {
			get
			{
				if (SubscriptionIsOpenEnd)
					return OpenEndDaysDefault;
				else if (!MayUse || !MayUseEnd.HasValue)
					return -1;
				else
					return (MayUseEnd.Value - DateTime.Now).Days;
			}
		}

		public string LicenseStateLicensedToolTip {
			get
			{
				string con = View.Texts.LicenseStateLicensedToolTip;
				if (SubscriptionIsOpenEnd)
					return string.Format(con, View.Texts.LicenseStateLicensedToolTipOpenEnd);
				else if (MayUse && MayUseEnd.HasValue)
					return string.Format(con, string.Format(View.Texts.LicenseStateLicensedToolTipConcreteDate, MayUseEnd.Value.ToString("yyyy-MM-dd")));
				else
					return string.Format(con, View.Texts.LicenseStateLicensedToolTipUnknownTime);
			}
		}

		public string LicenseStateTrialToolTip {
			get
			{
				int days = DaysLeft;
				if (days < 0)
					return string.Format(View.Texts.LicenseStateTrialToolTipExpired, MayUseEnd?.ToString("yyyy-MM-dd"));
				else if (days == 0)
					return View.Texts.LicenseStateTrialToolTipToday;
				else if (days == 1)
					return View.Texts.LicenseStateTrialToolTipTomorrow;
				else
					return string.Format(View.Texts.LicenseStateTrialToolTip, days);
			}
		}

		/// <summary>
		/// Example: DaysLeft -1 gives GetInTouch, 10 gives UseNumber, and the open-ended 999 gives
		/// Slice.
		/// </summary>
		public LicenseProgressStatus Progress {
			get
			{
				int days = DaysLeft;
				if (days <= 3)
					return LicenseProgressStatus.GetInTouch;
				else if (days <= 15)
					return LicenseProgressStatus.UseNumber;
				else
					return LicenseProgressStatus.Slice;
			}
		}

		public PackIconKind GUIStatusIcon {
			get
			{
				int days = DaysLeft;
				var picktype = PackIconKind.Timer.GetType();
				switch (Progress)
				{

					case LicenseProgressStatus.GetInTouch:
						return PackIconKind.EmailAlert;
					case LicenseProgressStatus.UseNumber:
						// For day counts up to 9 the icon name is built as "Number{days}Circle";
						// if no enum member has that name, the catch falls back to TimerSand.
						if (days > 9)
							return PackIconKind.Timer;
						else if (days < 0)
							return PackIconKind.HourglassEmpty;
						else
						{
							try
							{
								return (PackIconKind)Enum.Parse(picktype, string.Format("Number{0}Circle", days));
							}
							catch
							{
								return PackIconKind.TimerSand;
							}
						}
					default:
						if (SubscriptionIsOpenEnd)
							return PackIconKind.Infinity;
						else
						{
							try
							{
								int max = 180;
								// The pie fills as time runs out: 90 days gives 8 + round(-4) = 4
								// (CircleSlice4), 16 days gives 8 + round(-0.71) = 7, and 180 or
								// more gives 0 or less, which is shown as a plain Circle.
								int piever = 8 + (int)Math.Round(-8.0 * days / max);
								if (piever < 1)
									return PackIconKind.Circle;
								else if (piever > 7) //Should not happen due to Slice selector
									return PackIconKind.CircleSlice8;
								return (PackIconKind)Enum.Parse(picktype, string.Format("CircleSlice{0}", piever));
							}
							catch
							{
								return PackIconKind.TimerSand;
							}
						}
				}

			}
		}

		#endregion

		/// <summary>
		/// Urls is bound here to MutableUrls once, for the object's lifetime. InstallInformation
		/// starts with the uuid in the name slot until UpdateFromJson learns the real Name.
		/// </summary>
		internal CMLApplication(string uuid)
		{
			Uuid = uuid;
			Urls = new ReadOnlyDictionary<string, string>(MutableUrls);
			InstallInformation = new AppInstallInformation(Uuid, Uuid);
		}

		/// <summary>
		/// Re-runs UpdateFromJson with only name and uuid, so fields read from other keys fall back
		/// to their absent-key values. The trial flags are assigned only when a "trial" object is
		/// present, so Clean does not reassign them.
		/// </summary>
		public void Clean()
		{
			UpdateFromJson(JObject.FromObject(new Dictionary<string, string> { { "name", Name }, { "uuid", Uuid } }));
		}

		public void UpdateFromJson(JObject jo)
		{
			JsonApp = jo;
			AppNeedsUpdate = false;
			Name = (string)jo["name"];
			Description = (string)jo["meta"]?["description"];
			Uuid = (string)jo["uuid"];
			MainCategory = (string)jo["main_category"];
			State = (string)jo["state"];
			Version = (string)jo["version"];
			VersionBeta = (string)jo["version_beta"];
			// A missing or blank beta version falls back to the stable version, so both channels
			// always have a value when "version" is set.
			if (string.IsNullOrWhiteSpace(VersionBeta))
				VersionBeta = Version;
			FullName = (string)jo["full_name"];
			IsFree = !jo["pricing"].IsNullOrEmpty() && (string)jo["pricing"]["scheme"] == "free";
			IsAvailable = !jo["available"].IsNullOrEmpty() && (bool)jo["available"];
			InstallerUrl = (string)jo["installer_url"];
			MutableUrls.Clear();
			if (!jo["urls"].IsNullOrEmpty())
			{
				foreach (var kvp in jo["urls"].ToObject<Dictionary<string, string>>())
					MutableUrls[kvp.Key] = kvp.Value;
			}
			IsLicensed = !jo["licensed"].IsNullOrEmpty() && (bool)jo["licensed"];
			// Free apps are never offered for purchase, whatever "may_buy" says.
			MayBuy = !IsFree && !jo["may_buy"].IsNullOrEmpty() && (bool)jo["may_buy"];
			// The expiry is cleared first, so a missing or unparsable expiry does not carry over
			// the previous date.
			TrialExpiry = null;
			if (!jo["trial"].IsNullOrEmpty())
			{
				IsTrial = !jo["trial"]["active"].IsNullOrEmpty() && (bool)jo["trial"]["active"];
				IsTrialAvailable = !jo["trial"]["available"].IsNullOrEmpty() && (bool)jo["trial"]["available"];
				if (!jo["trial"]["expiry"].IsNullOrEmpty())
				{
					try
					{
						TrialExpiry = jo["trial"]["expiry"].GetDateTime();
					}
					catch { }
				}
			}
			MayUse = !jo["may_use"].IsNullOrEmpty() && (bool)jo["may_use"];

			// The latest "last" date across entries wins. If "last" is not a date, it is read as a
			// bool, and false marks the subscription open-ended and ends the loop. Failures within
			// one entry are swallowed. Example: two dated entries keep the later date; an entry
			// with last=false sets the open-end flag, while SubscriptionEnd keeps any date seen
			// before it.
			SubscriptionEnd = null;
			SubscriptionIsOpenEnd = false;
			if (!jo["subscriptions"].IsNullOrEmpty() && !jo["subscriptions"]["subscriptions"].IsNullOrEmpty())
			{
				try
				{
					JArray subs = (JArray)jo["subscriptions"]["subscriptions"];
					foreach (JToken subToken in subs)
					{
						try
						{
							JObject sub = (JObject)subToken;
							try
							{
								DateTime end = sub["last"].GetDateTime();
								if (!SubscriptionEnd.HasValue || SubscriptionEnd.Value < end)
									SubscriptionEnd = end;
							}
							catch
							{
								try
								{
									SubscriptionIsOpenEnd = !(bool)sub["last"];
									if (SubscriptionIsOpenEnd)
										break;
								}
								catch { }
							}
						}
						catch { }
					}
				}
				catch { }
			}
			// Runs after Name and Uuid are assigned, so a new install record is created only when
			// either one actually changed.
			if (InstallInformation == null || InstallInformation.Uuid != Uuid || Name != InstallInformation.Name)
				InstallInformation = new AppInstallInformation(Uuid, Name);
			// Raised by hand because the Urls reference never changes, so its setter would never
			// notify bindings about the refilled dictionary.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Urls)));
		}

		string BaseConfigsURL => UserStatus.Status.FormURL("/configs/" + Uuid, true);


		string ListConfigsURL()
		{
			// The beta query is added only while the registry holds the beta channel, so the two
			// channels can list different config versions.
			var beta_string = this.OnBetaChannel ? "?beta=true" : "";
			return BaseConfigsURL + beta_string;
		}

		string GetConfigURL(string configName)
		{
			var beta_string = this.OnBetaChannel ? "?beta=true" : "";
			return BaseConfigsURL + "/" + configName + beta_string;
		}

		/// <summary>
		/// A null remote list, meaning a failed request, returns the local state untouched and
		/// deletes nothing. An empty list, returned for 401, 403 or 404, deletes every local
		/// config. Versions are compared as exact strings.
		/// </summary>
		public async Task<Dictionary<string, string>> SyncConfigs()
		{
			var configs = await this.GetAvailableConfigs();
			var localConfigs = this.ReadLocalConfigs();
			if (configs == null)
				return localConfigs;
			// Which local config has been updated or which has been deleted?
			foreach (var localConfig in localConfigs)
			{
				if (!configs.ContainsKey(localConfig.Key) || localConfig.Value != configs[localConfig.Key])
				{
					// Local names come from directory names, so they pass the plain-name check;
					// SpecificAppConfigFolder would otherwise throw ArgumentException.
					string app_config_folder = this.SpecificAppConfigFolder(localConfig.Key);
					if (Directory.Exists(app_config_folder))
						Directory.Delete(app_config_folder, true);
					string app_config_version_file = this.SpecificAppConfigVersionFile(localConfig.Key);
					if (File.Exists(app_config_version_file))
						File.Delete(app_config_version_file);
				}
			}
			// Which remote config need to be updated?
			foreach (var config in configs)
			{
				if (!localConfigs.ContainsKey(config.Key) || config.Value != localConfigs[config.Key])
				{
					// Downloads run one after another. An exception leaves earlier configs
					// installed and escapes SyncConfigs without the final reread.
					await DownloadAndInstallConfig(config.Key, config.Value);
				}
			}
			// Return updated localConfigs
			return ReadLocalConfigs();
		}

		/// <summary>
		/// The version file is written only after extraction succeeds. A failed install therefore
		/// leaves a folder without a version file, which ReadLocalConfigs ignores, so the next sync
		/// downloads it again.
		/// </summary>
		async Task DownloadAndInstallConfig(string name, string version)
		{
			using (WebClient wc = new WebClient())
			{
				var configUrl = this.GetConfigURL(name);
				// GetTempFileName creates the file on disk; it is deleted once extraction is done or
				// has failed.
				var tempDownloadPath = Path.GetTempFileName();
				try
				{
					await wc.DownloadFileTaskAsync(configUrl, tempDownloadPath);
					string destinationFolder = this.SpecificAppConfigFolder(name);
					if (Directory.Exists(destinationFolder))
						Directory.Delete(destinationFolder, recursive: true);
					// A plain file at the folder path is removed so that CreateDirectory can
					// succeed.
					if (File.Exists(destinationFolder))
						File.Delete(destinationFolder);
					Directory.CreateDirectory(destinationFolder);
					ZipFile.ExtractToDirectory(tempDownloadPath, destinationFolder);
					File.WriteAllText(this.SpecificAppConfigVersionFile(name), version);
				}
				finally
				{
					File.Delete(tempDownloadPath);
				}
			}

		}

		/// <summary>
		/// Returns null on any failure except 401, 403 and 404, which mean "no configs" and return
		/// an empty dictionary; SyncConfigs relies on this difference. Names that fail
		/// IsPlainConfigName are skipped. A duplicate name makes Add throw, and the general catch
		/// then turns the whole result into null.
		/// </summary>
		async Task<Dictionary<string, string>> GetAvailableConfigs()
		{
			Dictionary<string, string> configs = new Dictionary<string, string>();
			using (WebClient wc = new WebClient())
			{
				try
				{
					var resultStr = await wc.DownloadStringTaskAsync(this.ListConfigsURL());
					var resultJO = JObject.Parse(resultStr);
					JArray arr = (JArray)resultJO["configs"];
					foreach (JToken jt in arr)
					{
						var config = (JObject)jt;
						var configName = (string)config["name"];
						if (!IsPlainConfigName(configName))
							continue;
						configs.Add(configName, (string)config["version"]);
					}

				}
				catch (WebException wex)
				{
					var response = wex.Response as HttpWebResponse;
					switch (response?.StatusCode)
					{
						case HttpStatusCode.Unauthorized:
						case HttpStatusCode.Forbidden:
						case HttpStatusCode.NotFound:
							configs = new Dictionary<string, string>(); // No configs? Return empty config objects.
							break;
						default:
							configs = null;
							break;
					}
				}
				catch
				{
					configs = null;
				}
			}
			return configs;
		}


		/// <summary>
		/// Only subfolders with a matching "&lt;name&gt;.version" file beside them are counted, and
		/// the file's full text is taken as the version.
		/// </summary>
		public Dictionary<string, string> ReadLocalConfigs()
		{
			Dictionary<string, string> configs = new Dictionary<string, string>();
			if (!Directory.Exists(this.AppConfigFolder))
				return configs;	

			foreach (string app_config_folder in Directory.GetDirectories(this.AppConfigFolder, "*", SearchOption.TopDirectoryOnly))
			{
				string name = Path.GetFileName(app_config_folder);
				string app_config_version_file = this.SpecificAppConfigVersionFile(name);
				if (File.Exists(app_config_version_file))
				{
					string version = File.ReadAllText(app_config_version_file);
					configs.Add(name, version);
				}
			}
			return configs;
		}

		static string LocalConfigFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brimeto", "Configs");

		/// <summary>
		/// Each application gets its own subfolder, named by Uuid, under the user's roaming
		/// ApplicationData path.
		/// </summary>
		public string AppConfigFolder => Path.Combine(LocalConfigFolder, this.Uuid);
		public string SpecificAppConfigFolder(string configName)
		{
			if (!IsPlainConfigName(configName))
				throw new ArgumentException("Config name must be a single folder name.", nameof(configName));
			return Path.Combine(this.AppConfigFolder, configName);
		}

		/// <summary>
		/// Rejects null or empty names, "." and "..", and names containing invalid file-name
		/// characters. The last check rejects anything whose file-name part differs from the whole,
		/// such as "a/b", which yields "b". This keeps every config inside AppConfigFolder.
		/// </summary>
		static bool IsPlainConfigName(string configName)
		{
			if (string.IsNullOrEmpty(configName) || configName == "." || configName == "..")
				return false;
			if (configName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				return false;
			return string.Equals(Path.GetFileName(configName), configName, StringComparison.Ordinal);
		}
		/// <summary>
		/// The version file is a sibling of the config folder, not inside it: "default" maps to
		/// ".../&lt;uuid&gt;/default.version". This lets DownloadAndInstallConfig delete the folder
		/// without losing the file.
		/// </summary>
		public string SpecificAppConfigVersionFile(string configName)
		{
			return this.SpecificAppConfigFolder(configName) + CMLApplication.ConfigVersionExtension;
		}
	}
}

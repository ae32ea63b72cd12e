/*
 * Keeps one shared record of the signed-in person, their company and the applications offered by
 * the licensing server, and exposes commands that act on them from WPF views. Update clears the
 * state, downloads the product listing, stores the raw JSON in the registry and parses it through
 * UpdateFromJson; if anything fails, the last cached JSON is parsed instead. Applications and
 * lease managers are cached per uuid, so each refresh updates the same objects that views and
 * lease managers already hold. The commands find a dialog host by walking the visual tree and ask
 * for login before install, open or trial actions. The API language is picked from the keyboard
 * input language or the current culture, limited to the keys of the login-path table.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Brimeto.AuthAPI.View;
using Brimeto.Launcher;
using Brimeto.Utils;
using Microsoft.Win32;

namespace Brimeto.AuthAPI
{
	/// <summary>
	/// The PropertyChanged weaver adds change notification to the property setters, so bound views
	/// follow IsBusy, Person, ApplicationFilter and the rest without hand-written events.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
	public class UserStatus
	{
		/// <summary>
		/// Registry store for the values AppListCache, DebugTLS and Cookie.
		/// </summary>
		internal static readonly RegistryHelper LicensingProduct = new RegistryHelper("Licensing");

		/// <summary>
		/// The keys are the only language codes GetUserLangCode may return, so LoginURL's lookup
		/// always finds the APILangCode that UpdateLanguage sets.
		/// </summary>
		private static readonly Dictionary<string, string> LangToLoginUrl =
			new Dictionary<string, string>() {
				{ "ca", "/ca/inici_sessio/" },
				{ "de", "/de/anmelden/" },
				{ "en", "/en/sign_in/" },
				{ "es", "/es/inicio_sesion/" }
			};

		/// <summary>
		/// Single shared instance, created when the type is first used; the constructor is
		/// protected, so other code reaches the state only through this.
		/// </summary>
		public static UserStatus Status {
			get;
			private set;
		} = new UserStatus();

		/// <summary>
		/// Re-read from the registry at the start of every Update and on cache loads; true whenever
		/// the DebugTLS setting is not blank.
		/// </summary>
		public bool DebugTLS { get; private set; } = false;

		/// <summary>
		/// Set when a download fails with a WebException wrapping an AuthenticationException;
		/// cleared only after a successful listing download.
		/// </summary>
		public bool TlsProxyDetected { get; internal set;} = false;

		/// <summary>
		/// True when the current person, company and application data came from the registry cache
		/// rather than the server.
		/// </summary>
		public bool ReadFromRegistry { get; private set; } = false;

		public bool HasBeenInitialised { get; private set; } = false;

		public bool IsBusy { get; private set; } = false;

		public Person Person { get; protected set; } = null;

		public Company Company { get; protected set; } = null;

		private ObservableCollection<CMLApplication> MutableSortedApplications { get; set; } = new ObservableCollection<CMLApplication>();

		public ReadOnlyObservableCollection<CMLApplication> SortedApplications { get; private set; }

		public ApplicationFilter ApplicationFilter {
			get;
			set;
		} = ApplicationFilter.All;

		/// <summary>
		/// Recomputes MatchesFilter for every listed application; skipped until the constructor has
		/// wrapped the collection in SortedApplications.
		/// </summary>
		private void OnApplicationFilterFunctionChanged()
		{
			var filter = ApplicationFilterFunction ?? (m => m is CMLApplication);
			if (SortedApplications != null) {
				foreach (var app in MutableSortedApplications) {
					app.MatchesFilter = filter(app);
				}
			}
		}

		/// <summary>
		/// BIM keeps applications whose MainCategory is exactly "revit", CAD those with exactly
		/// "autocad" (case-sensitive); any other filter value accepts every CMLApplication.
		/// </summary>
		public Predicate<object> ApplicationFilterFunction {
			get {
				Predicate<object> ret = o => o is CMLApplication;

				switch (ApplicationFilter) {
					case ApplicationFilter.BIM:
						ret = o =>  o is CMLApplication a && a.MainCategory == "revit";
						break;
					case ApplicationFilter.CAD:
						ret = o =>  o is CMLApplication a && a.MainCategory == "autocad";
						break;
				}
				return ret;
			}
		}

		public string APILangCode { get; private set; } = DefaultLangCode;

		public CultureInfo APICultureInfo { get; private set; } = CultureInfo.InvariantCulture;

		public XmlLanguage APIXmlLanguage => XmlLanguage.GetLanguage(APICultureInfo.IetfLanguageTag);

		private const string DefaultLangCode = "en";

		/// <summary>
		/// Tries the keyboard input language first, then the current culture, then the default.
		/// Example with the table keys: German input gives "de"; French input with a Spanish
		/// culture gives "es"; French input with a Japanese culture gives "en".
		/// </summary>
		public static string GetUserLangCode(IEnumerable<string> supportedLanguageCodes, string defaultLangCode = DefaultLangCode)
		{
			string ret = "";
			try {
				ret = InputLanguageManager.Current.CurrentInputLanguage.TwoLetterISOLanguageName;
			} catch {
				// ignore
			}
			if (supportedLanguageCodes.Contains(ret)) {
				return ret;
			}

			ret = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			if (supportedLanguageCodes.Contains(ret)) {
				return ret;
			}
			return defaultLangCode;
		}

		/// <summary>
		/// Resets only the visible state; the uuid caches are kept, so the same application and
		/// lease-manager objects are reused by the next load.
		/// </summary>
		private void Clean()
		{
			Person = null;
			Company = null;
			HasBeenInitialised = false;
			MutableSortedApplications.Clear();
		}

		/// <summary>
		/// One CMLApplication per uuid for the life of the instance; entries are never removed
		/// here.
		/// </summary>
		Dictionary<string, CMLApplication> UuidToAppCache { get; set; } = new Dictionary<string, CMLApplication>();
		/// <summary>
		/// With create false an unknown uuid returns null; with create true the entry is made
		/// first, so the result is never null.
		/// </summary>
		public CMLApplication AppFromUUID(string uuid, bool create = false)
		{
			if (create && !UuidToAppCache.ContainsKey(uuid)) {
				var app = new CMLApplication(uuid);
				UuidToAppCache[uuid] = app;
			}

			if (UuidToAppCache.ContainsKey(uuid)) {
				return UuidToAppCache[uuid];
			}
			return null;
		}

		Dictionary<string, LeaseManager> UuidToLeaseManagerCache { get; set; } = new Dictionary<string, LeaseManager>();
		/// <summary>
		/// The name is used only when the lease manager is first created; later calls return the
		/// cached object unchanged.
		/// </summary>
		public LeaseManager LeaseManagerFromUUID(string uuid, string name, bool create = false)
		{
			if (create && !UuidToLeaseManagerCache.ContainsKey(uuid)) {
				var lm = new LeaseManager(uuid, name);
				UuidToLeaseManagerCache[uuid] =  lm;
			}

			if (UuidToLeaseManagerCache.ContainsKey(uuid)) {
				return UuidToLeaseManagerCache[uuid];
			}
			return null;
		}

		public LeaseManager LeaseManagerFromAssembly(string name, Assembly assembly, string pubKey = null, bool create = true)
		{
			// Takes the first GuidAttribute of the assembly as the uuid and throws if the assembly
			// has none.
			var guid = (GuidAttribute) assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0];
			var ver = assembly.GetName().Version;
			var version = $"{ver.Major}.{ver.Minor}.{ver.Build}";
			return LeaseManagerFromData(name, guid.Value, version, pubKey, create);
		}

		public LeaseManager LeaseManagerFromData(string name, string uuid, string version, string pubKey = null, bool create = false)
		{
			// Links the lease manager to the application with the same uuid before SetupCommon;
			// with create false, an uncached application leaves lm.Application null.
			var lm = LeaseManagerFromUUID(uuid, name, create);
			if (lm != null) {
				lm.Application = AppFromUUID(uuid, create);
				lm.SetupCommon(name, version, pubKey);
				return lm;
			}
			return null;
		}

		protected UserStatus()
		{
			// The language must be set before anything reads ListingURL or LoginURL.
			UpdateLanguage();
			SortedApplications = new ReadOnlyObservableCollection<CMLApplication>(MutableSortedApplications);
			SetupCommands();
		}

		private void UpdateFromJson(JObject jo, bool fromRegistry=false)
		{
			// A throw in this method reaches the caller: Update then falls back to the registry
			// cache, and UpdateFromRegistry falls back to Clean.
			Person = jo["person"].ToObject<Person>();
			// A person with neither email nor name counts as signed out; the rest of the class
			// treats Person == null as not logged in.
			if (Person?.Email == null && Person?.Name == null) {
				Person = null;
			}

			Company = jo["company"].ToObject<Company>();
			if (Company?.Name == null && Company?.Uuid == null) {
				Company = null;
			}

			MutableSortedApplications.Clear();
			// Applications keyed by Name, so the names in sorted_applications can be matched to
			// them below.
			var all_applications = new Dictionary<string, CMLApplication>();
			if (jo["applications"] != null) {
				// Each entry is parsed in its own try, so one malformed application is skipped
				// without losing the others.
				foreach (JToken child in jo["applications"].Values()) {
					try {
						var appjo = (JObject)child;
						var uuid = (string)appjo["uuid"];
						var app = AppFromUUID(uuid, true);
						app.UpdateFromJson(appjo);
						all_applications[app.Name] = app;

						// Every listed application gets a linked lease manager before its install
						// information is reloaded.
						var lm = LeaseManagerFromUUID(uuid, app.Name, true);
						lm.Application = app;
						app.InstallInformation.Reload();
					} catch {
					}
				}
			}

			// Only with fresh server data: lease managers whose uuid is missing from the listing
			// have their application cleaned, and those whose license was already checked are
			// checked again.
			if (!fromRegistry) {
				foreach (var lm in UuidToLeaseManagerCache.Values) {
					if (!all_applications.Values.Select(a => a.Uuid).Contains(lm.Uuid))
						lm.Application.Clean();
					if (lm.LicenseChecked)
						lm.CheckLicense();
				}
			}

			try {
				var filter = ApplicationFilterFunction;

				// Only names present in the listing are shown, in server order; e.g. sorted
				// ["A","C"] with applications A and B lists just A. A missing or malformed array
				// keeps whatever was added before the throw.
				var sorted_application_names = ((JArray)jo["sorted_applications"]).ToObject<List<string>>();
				foreach (var name in sorted_application_names) {
					if (all_applications.ContainsKey(name)) {
						var app = all_applications[name];
						MutableSortedApplications.Add(app);
						app.MatchesFilter = filter(app);
					}
				}
			} catch {
			}
		}

		private void UpdateFromRegistry()
		{
			string jsonStr = LicensingProduct.GetProductSetting("AppListCache");
			// An empty or unparsable cache leaves the instance signed out with no applications;
			// ReadFromRegistry is still set.
			if (string.IsNullOrWhiteSpace(jsonStr)) {
				Clean();
			} else {
				try {
					UpdateFromJson(JObject.Parse(jsonStr), fromRegistry:true);
				} catch {
					Clean();
				}
			}
			DebugTLS = !string.IsNullOrWhiteSpace(LicensingProduct.GetProductSetting("DebugTLS"));
			ReadFromRegistry = true;
		}

		public async Task Update()
		{
			IsBusy = true;

			// We are about to try and download; let's reload debug state
			DebugTLS = !string.IsNullOrWhiteSpace(LicensingProduct.GetProductSetting("DebugTLS"));
			ReadFromRegistry = false;

			// Clears first so views show an empty state during the download.
			Clean();

			try {
				string result;
				using (var wc = new WebClient()) {
					result = await wc.DownloadStringTaskAsync(ListingURL);
				}

				TlsProxyDetected = false;

				var obj = JObject.Parse(result);
				// On success, update registry with new data in case we need it later on (no internet)
				LicensingProduct.SetProductSetting("AppListCache", result);
				UpdateFromJson(obj);
			} catch (Exception e) {
				// A TLS handshake failure marks a possible intercepting proxy; every failure,
				// including a parse error, falls back to the cache.
				if (e is WebException && e.InnerException != null && e.InnerException is AuthenticationException)
					TlsProxyDetected = true;
				// Recover data from registry cache
				UpdateFromRegistry();
			}
			// Marked initialised on both paths, so views can tell a finished load from one still
			// running.
			HasBeenInitialised = true;
			IsBusy = false;
		}

		public CultureInfo UpdateLanguage()
		{
			APILangCode = GetUserLangCode(LangToLoginUrl.Keys, DefaultLangCode);
			APICultureInfo = CultureInfo.GetCultureInfo(APILangCode);
			// Also switches the culture used by the Texts resources, so UI strings follow the API
			// language.
			Texts.Culture = APICultureInfo;
			return APICultureInfo;
		}

		/// <summary>
		/// Builds a separate instance from the registry cache alone, with no network request.
		/// </summary>
		private static UserStatus InstantiateFromRegistry()
		{
			UserStatus ret = new UserStatus();
			ret.UpdateFromRegistry();
			return ret;
		}

		public static Mutex GetGlobalCookieLock()
		{
			// A named mutex is shared by every process on the machine that opens the same name, so
			// cookie changes are serialised across processes.
			var mutex = new Mutex(false, "CMLAuthAPI_10a1823164e8");
			try {
				// Waits up to two seconds; on timeout returns null, so callers must handle null
				// and release the mutex they get back.
				if (!mutex.WaitOne(2000)) {
					mutex.Dispose();
					return null;
				}
			} catch (AbandonedMutexException) {
			}
			return mutex;
		}

		/// <summary>
		/// Stored in the registry and static, so it is shared by every instance and by other
		/// processes reading the same setting.
		/// </summary>
		public static string Cookie
		{
			get {
				return LicensingProduct.GetProductSetting("Cookie");
			}
			set {
				// Skips the registry write when the value is unchanged.
				if (value == Cookie)
					return;
				LicensingProduct.SetProductSetting("Cookie", value);
			}
		}

		public string ListingURL => FormURL("/list_products/?lang=" + APILangCode, true);

		public string LoginURL => FormURL(LangToLoginUrl[APILangCode]);

		public static string BaseURL => "https://" + WebClient.LicensingHost;

		public static string BaseApiURL => "https://" + WebClient.LicensingHost + "/api/v0.2";

		/// <summary>
		/// Only paths starting with "/" get a base; anything else is returned as is. Example:
		/// "/list_products/?lang=de" with api true becomes BaseApiURL followed by that path.
		/// </summary>
		internal string FormURL(string absolute, bool api = false)
		{
			if (!absolute.StartsWith("/"))
				return absolute;
			if (api)
				return $"{BaseApiURL}{absolute}";
			return $"{BaseURL}{absolute}";
		}

		/// <summary>
		/// Gets a 'token' from the login page that can be passed back to the server to log the user in on the web
		/// </summary>
		private async Task<string> GetUserToken()
		{
			// Without an email there is no session to exchange for a token, so no request is made.
			if (this.Person?.Email == null)
				return null;

			// sso=true prevents us from getting a full page render and automatic redirect in case of an active session
			// json=true gives us the token
			try {
				var sso_login_url = LoginURL + "?sso=true&json=true";
				string result;
				using (var wc = new WebClient()) {
					result = await wc.DownloadStringTaskAsync(sso_login_url);
				}

				var obj = JObject.Parse(result);
				return obj["token"].ToString();
			} catch {
			}
			return null;
		}

		private async Task<String> FormSSOUrl(string absolute)
		{
			// Absolute URLs pass through; relative paths go through the login page so the browser
			// opens them signed in.
			if (!absolute.StartsWith("/"))
				return absolute;

			// Login SSO (?email=<email>&token=<token>)
			var email = this.Person?.Email;
			var token = await GetUserToken();

			// Revert to normal
			if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token))
				return FormURL(absolute);

			return LoginURL + "?next=" + Uri.EscapeDataString(absolute) + "&email=" + Uri.EscapeDataString(email) + "&token=" + Uri.EscapeDataString(token);
		}

		/// <summary>
		/// The response body is ignored; success means the request completed without an exception.
		/// A missing "trial" URL also returns false.
		/// </summary>
		internal async Task<bool> UseTrialForApp(CMLApplication app)
		{
			IsBusy = true;
			try {
				var url = app.Urls["trial"];
				var email = this.Person?.Email;
				var full_url = FormURL(url) + "?json=true&email=" + email;

				using (var wc = new WebClient()) {
					var res = await wc.DownloadStringTaskAsync(full_url);
				}

				IsBusy = false;
				return true;
			} catch {
				IsBusy = false;
				return false;
			}
		}

		public async Task OpenUrl(object obj)
		{
			string url;
			if (obj == null)
				return;

			// The parameter must be a string; the cast throws otherwise.
			url = (string) obj;

			if (url.StartsWith("/"))
				url = await FormSSOUrl(url);

			var processInfo = new ProcessStartInfo(url) { UseShellExecute = true };
			Process.Start(processInfo);
		}

		/// <summary>
		/// Yields the element, then its descendants depth-first, at most max_depth levels down.
		/// Under an element whose Tag matches, the children are yielded but not their own
		/// descendants.
		/// </summary>
		private IEnumerable<DependencyObject> WalkDownElement(DependencyObject current, string tag, int max_depth)
		{
			yield return current;
			if (max_depth > 0) {
				int depth = max_depth - 1;
				int child_count = VisualTreeHelper.GetChildrenCount(current);
				bool tag_match = TagMatches(current, tag);
				for (int i = 0; i < child_count; i++) {
					foreach (var el in WalkDownElement(VisualTreeHelper.GetChild(current, i), tag, tag_match ? 0 : depth))
						yield return el;
				}
			}
		}

		private bool TagMatches(DependencyObject current, string tag)
		{
			// Compares the string form of Tag, so any Tag object whose ToString gives the text
			// matches.
			return current is FrameworkElement fe && fe.Tag != null && fe.Tag.ToString() == tag;
		}

		// Walks up to the window (or the tagged container), then down from there
		private IEnumerable<DependencyObject> WalkUpDownElement(DependencyObject current, string tag, int max_depth)
		{
			// ReachedTop tests current, the element yielded last, so the loop yields the window or
			// tagged container before stopping and the downward walk starts from it. A missing
			// visual parent falls back to the logical parent.
			bool ReachedTop() => current is Window || TagMatches(current, tag);

			var parent = current;
			while (parent != null && !ReachedTop()) {
				current = parent;
				yield return current;
				parent = VisualTreeHelper.GetParent(current);
				if (parent == null)
					parent = LogicalTreeHelper.GetParent(current);
			}

			foreach (var el in WalkDownElement(current, tag, max_depth))
				yield return el;
		}

		/// <summary>
		/// Returns null when obj is not a DependencyObject, or when neither a DialogHost nor a
		/// tagged Panel is found.
		/// </summary>
		public CMLDialogHost GetDialogHost(object obj)
		{
			if (obj is DependencyObject dobj) {
				if (!dobj.Dispatcher.CheckAccess()) {
					// Tree walks must run on the element's own dispatcher thread, so the call is
					// re-run there synchronously.
					return dobj.Dispatcher.Invoke(() => GetDialogHost(obj));
				}

				// The sequence is lazy, so each FirstOrDefault below walks the tree again.
				var candidates = WalkUpDownElement(dobj, "BrimetoContainer", 10)
					.Where(el => el is DialogHost || TagMatches(el, "BrimetoContainer"));

				if (candidates.FirstOrDefault(el => el is DialogHost) is DialogHost host)
					return new CMLDialogHost() { DialogHost = host };

				// A host added to the tagged panel is found by the next call, because the panel's
				// children are still yielded after its tag stops the descent, so hosts are not
				// stacked.
				if (candidates.FirstOrDefault(el => TagMatches(el, "BrimetoContainer")) is Panel panel) {
					var newHost = new DialogHost() { CloseOnClickAway = true };
					panel.Children.Add(newHost);
					// Z-index 99 keeps the host above the panel's other children.
					Panel.SetZIndex(newHost, 99);
					return new CMLDialogHost() { DialogHost = newHost };
				}
			}
			return null;
		}

		/// <summary>
		/// Shows the login dialog when nobody is signed in, then rechecks Person. The application
		/// comes from the DataContext itself, else from the first LeaseManager property with an
		/// Application, else from the first non-null CMLApplication property. The dialog host is
		/// always returned; the application is null when login did not happen.
		/// </summary>
		private async Task<Tuple<CMLDialogHost, CMLApplication>> RequireLoginGetCMLApplication(object o)
		{
			var dc = (o as Control)?.DataContext;
			var dh = GetDialogHost(o);

			if (this.Person == null) {
				if (dh != null && !dh.IsOpen)
					await dh.ShowDialog(new LoginFlowDialog());
			}

			if (this.Person != null && dc != null) {
				if (dc != null && !(dc is CMLApplication)) {
					foreach (var prop in dc.GetType().GetProperties().Where(p => p.PropertyType == typeof(LeaseManager))) {
						var fromLease = ((LeaseManager)prop.GetValue(dc))?.Application;
						if (fromLease != null) {
							dc = fromLease;
							break;
						}
					}
					if (dc != null && !(dc is CMLApplication)) {
						foreach (var prop in dc.GetType().GetProperties().Where(p => p.PropertyType == typeof(CMLApplication))) {
							var fromProp = (CMLApplication)prop.GetValue(dc);
							if (fromProp != null) {
								dc = fromProp;
								break;
							}
						}
					}
				}

				if (dc is CMLApplication app) {
					return new Tuple<CMLDialogHost, CMLApplication>(dh, app);
				}
			}
			return new Tuple<CMLDialogHost, CMLApplication>(dh, null);
		}

		private void SetupCommands()
		{
			AboutBrimetoCommand = new SimpleRelayCommand(async o => await OpenUrl("/"));

			CompanyWebCommand = new SimpleRelayCommand(async o => {
				if (this.Company?.web != null)
					await OpenUrl(this.Company.web);
			});

			SignInCommand = new SimpleRelayCommand(async o => {
				var dh = GetDialogHost(o);
				if (dh != null && !dh.IsOpen)
					await dh.ShowDialog(new LoginFlowDialog());
			});

			SignOutCommand = new SimpleRelayCommand(async o => {
				// The cookie is cleared even when the lock is not obtained and cookieLock is null;
				// the refresh afterwards reloads the status as signed out.
				using (var cookieLock = GetGlobalCookieLock()) {
					Cookie = null;
					cookieLock?.ReleaseMutex();
				}
				await Update();
			});

			OpenSSOUrlCommand = new SimpleRelayCommand(async url => {
				await OpenUrl(url);
			});

			AppShowSpecificHelpCommand = new SimpleRelayCommand(o => {
				if (o is AppHelpEntry entry && entry.Action != null) {
					entry.Action.Invoke();
				}
			});

			AppInstallUpdateCommand = new SimpleRelayCommand(async o => {
				var res = await RequireLoginGetCMLApplication(o);
				var app = res.Item2;
				if (app != null) {
					await DoInstallUpdateApp(app, false);
				}
			});

			AppToggleBetaChannelCommand = new SimpleRelayCommand(async o => {
				var res = await RequireLoginGetCMLApplication(o);
				var app = res.Item2;
				if (app != null) {
					// Installs the beta only when it differs from the current version; true makes
					// the update silent.
					if (app.Version != app.VersionBeta)
						await DoInstallUpdateApp(app, true);
				}
			});

			AppOpenCommand = new SimpleRelayCommand(async o => {
				var res = await RequireLoginGetCMLApplication(o);
				var app = res.Item2;
				if (app != null) {
					DoOpenApp(app);
				}
			});

			AppActivateTrialCommand = new SimpleRelayCommand(async o => {
				var res = await RequireLoginGetCMLApplication(o);
				var dh = res.Item1;
				var app = res.Item2;
				if (app != null) {
					// The trial dialog reads its application from this shared model, so it is set
					// before the dialog opens.
					TrialFlowModel.Model.Application = app;
					if (dh != null && !dh.IsOpen)
						await dh.ShowDialog(new TrialFlowDialog());
				}
			});

			EnsurePersonCommand = new SimpleRelayCommand(async o => {
				if (this.Person == null) {
					var dh = GetDialogHost(o);
					if (dh != null && !dh.IsOpen)
						await dh.ShowDialog(new LoginFlowDialog());
				}
			});

			AppNeedHelpCommand = new SimpleRelayCommand(o => {
				// Defaults to the BIM support page; an application whose MainCategory is "autocad"
				// in any case switches to the CAD page.
				string url = Texts.BIMSupportURL;
				CMLApplication app = null;
				if (o is LeaseManager lm)
					app = lm.Application;
				if (o is CMLApplication direct)
					app = direct;
				if (app != null) {
					if (!string.IsNullOrWhiteSpace(app?.MainCategory) && app.MainCategory.ToLowerInvariant() == "autocad")
						url = Texts.CADSupportURL;
				}
				OpenUrl(url);
			});

			AppNeedsUpdateCommand = new SimpleRelayCommand(async o => {
				// Expects a Control whose DataContext is a LeaseManager with an Application;
				// anything else does nothing.
				var dc = (o as Control)?.DataContext;
				if (dc is LeaseManager lm && lm.Application != null) {
					await AppNeedsUpdate(o, lm.Application);
				}
			});
		}

		public ICommand AboutBrimetoCommand { get; private set; }

		public ICommand CompanyWebCommand { get; private set; }

		public ICommand EnsurePersonCommand { get; private set; }

		public ICommand SignInCommand { get; private set; }

		public ICommand SignOutCommand { get; private set; }

		public ICommand AppOpenCommand { get; private set; }

		public ICommand AppInstallUpdateCommand { get; private set; }

		public ICommand AppToggleBetaChannelCommand { get; private set; }

		public ICommand OpenSSOUrlCommand { get; private set; }

		public ICommand AppNeedHelpCommand { get; private set; }

		public ICommand AppNeedsUpdateCommand { get; private set; }

		public ICommand AppShowSpecificHelpCommand { get; private set; }

		public ICommand AppActivateTrialCommand { get; private set; }

		public async Task AppNeedsUpdate(object o, CMLApplication app)
		{
			if (app != null) {
				var dh = GetDialogHost(o);
				// Errors from showing the dialog are swallowed; no dialog is shown if one is
				// already open.
				try {
					if (dh != null && !dh.IsOpen)
						await dh.ShowDialog(new AppIsOutdatedDialog() { DataContext = app });
				} catch {
				}
			}
		}

		public void DoOpenApp(CMLApplication app)
		{
			// The launcher is looked up by application name; without one nothing starts.
			var launcher = AbstractAppLauncher.GetAppLauncher(app.Name);
			if (launcher == null)
				return;
			launcher.Start(null);
		}

		public async Task DoInstallUpdateApp(CMLApplication app, bool silent)
		{
			IsBusy = true;
			// Install information is reloaded whatever the result, so views see the new state.
			var result = await GenericUpdater.UpdateOne(app.Uuid, app.Name, silent);
			app.InstallInformation?.Reload();
			// Only when the installer was downloaded but failed to install is the user asked to
			// save it.
			if (result.GotInstallerBytes && result.UpdateResult == GenericUpdater.UpdateResult.INSTALLATION_FAILED) {
				SaveInstaller(result);
			}
			IsBusy = false;
		}

		public async Task DoUpdateAllApps(bool silent)
		{
			IsBusy = true;
			var result = await GenericUpdater.Update(silent);
			foreach (var r in result.Where(i => i.GotInstallerBytes && i.UpdateResult == GenericUpdater.UpdateResult.INSTALLATION_FAILED)) {
				try {
					// Each failed installer is written to the Desktop under its own name,
					// replacing a file of that name; a failed write skips only that installer.
					var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), r.ExecName);
					File.WriteAllBytes(path, r.InstallerBytes);
				} catch {
				}
			}
			IsBusy = false;
		}

		public void SaveInstaller(GenericUpdater.UpdateProcess result)
		{
			var dialog = new SaveFileDialog();
			dialog.Filter = "exe files (*.exe)|*.exe";
			dialog.FileName = result.ExecName;
			dialog.OverwritePrompt = true;
			dialog.RestoreDirectory = true;

			// Nothing happens if the user cancels; after saving, Explorer opens with the file
			// selected.
			if (dialog.ShowDialog() == true) {
				try {
					using (var stream = dialog.OpenFile()) {
						stream.Write(result.InstallerBytes, 0, result.InstallerBytes.Length);
						stream.Flush();
					}
					var processInfo = new ProcessStartInfo("explorer.exe", "/select,\"" + Path.GetFullPath(dialog.FileName) + "\"") { UseShellExecute = false };
					Process.Start(processInfo);
				} catch {
				}
			}
		}

		/// <summary>
		/// Sends only the email, asking the server to issue a token; no status refresh since nobody
		/// is signed in yet.
		/// </summary>
		public Task<JObject> RequestToken(string email)
		{
			var data = new NameValueCollection
			{
				["email"] = email,
				["json"] = "true",
			};
			return AttemptLogin(data);
		}

		public async Task<JObject> AttemptLogin(string email, string token)
		{
			var data = new NameValueCollection
			{
				["email"] = email,
				["token"] = token,
				["json"] = "true",
			};
			var ret = await AttemptLogin(data);
			// Any parsed response counts as success and triggers a full Update to load the
			// signed-in state.
			if (ret != null)
				await Update(); // If we are logged in, update full status
			return ret;
		}

		/// <summary>
		/// Returns the parsed response, or null on any failure, including a non-JSON reply; a TLS
		/// failure also shows the proxy warning.
		/// </summary>
		private async Task<JObject> AttemptLogin(NameValueCollection data)
		{
			using (var wc = new WebClient()) {
				try {
					var res = await wc.UploadValuesTaskAsync(LoginURL, method: "POST", data: data);
					// If we properly parse "json", we will need to get "token" and then prompt to enter it
					// to allow the login
					return JObject.Parse(Encoding.UTF8.GetString(res));
				} catch (WebException e) {
					// This is a TLS error, suspicious of a proxy.
					if (e.InnerException != null && e.InnerException is AuthenticationException) {
						NotifyTLSProxy(visible: true);
					}
				} catch {
				}
			}
			return null;
		}

		// Show a warning message if we detect we are behind a proxy that performs MITM sniffing on SSL
		// connections. Without fixing this, we won't be able to connect at all.
		public void NotifyTLSProxy(bool visible)
		{
			// Lists both hosts in the message, then opens the help page in the default browser;
			// with visible false nothing happens.
			if (visible) {
				MessageBox.Show(string.Format(Texts.TLSProxyText, string.Join(", ", WebClient.LicensingHost, WebClient.WebHost)), Texts.TLSProxyTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);

				var processInfo = new ProcessStartInfo(Texts.TLSProxyInfoURL) { UseShellExecute = true };
				Process.Start(processInfo);
			}
		}
	}
}

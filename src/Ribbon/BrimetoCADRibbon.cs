/*
 * Builds and refreshes a custom AutoCAD ribbon tab and its panels and buttons, and can start one
 * app from the command line. Initialise sets the culture first, then fills each panel through
 * GetOrCreatePanel and GetOrCreateButton, which reach the tab through the lazily cached Tab
 * property. The public GetOrCreateButton works out a button's id, title, tooltip, icon and help
 * link from the command handler's type name and the localised resources. It then passes them to
 * the internal overload, which looks the button up by id or adds it. Because every step looks up
 * before it creates, calling Initialise again reuses what already exists.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using Brimeto.Ribbon.Resources;
using Brimeto.Utils;
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Linq;

namespace Brimeto.Ribbon
{
    public static class BrimetoCADRibbon
    {
        /// <summary>
        /// On first use, searches the ribbon for a tab titled with the localised tab title and
        /// creates one if there is none. The result is cached in _tab, so later reads skip the
        /// search.
        /// </summary>
        internal static RibbonTab Tab
        {
            get
            {
                if (_tab == null)
                {
                    // get the main ribbon
                    var ribbon = ComponentManager.Ribbon;

                    // find my main ribbon tab with my title
                    _tab = ribbon.FindTab(LocalisedTexts.TabTitle);

                    // if my ribbon does not exist, create it
                    if (_tab == null)
                    {
                        // Stays false when a tab with this title is already on the ribbon, so it
                        // is true only when this code added the tab.
                        CreatedTab = true;
                        _tab = new RibbonTab
                        {
                            Title = LocalisedTexts.TabTitle,
                            Id = LocalisedTexts.TabTitle,
                        };

                        ribbon.Tabs.Add(_tab);
                    }
                }
                return _tab;
            }
        }

        
        internal static bool CreatedTab { get; private set; }

        /// <summary>
        /// The culture is set before any panel is built because every later resource lookup passes
        /// LocalisedTexts.Culture. The panels are added in this order, so on a new tab About comes
        /// first and Integrations last.
        /// </summary>
        public static void Initialise()
        {
            // detect current locale for string translations
            LocalisedTexts.Culture = InputLanguageManager.Current.CurrentInputLanguage;

            #region Add About panel
            // check if the 'About' panel exists...
            var panelAbout = GetOrCreatePanel(LocalisedTexts.AboutPanelTitle);

            // ... and add the buttons to the ribbon panel if not
            GetOrCreateButton(panelAbout, new AboutCommandHandler());
            GetOrCreateButton(panelAbout, new FeedbackCommandHandler());
            GetOrCreateButton(panelAbout, new SupportCommandHandler());
            #endregion

            #region Add Modify panel

            var panelModify = GetOrCreatePanel(LocalisedTexts.ModifyPanelTitle);
            GetOrCreateButton(panelModify, new DisabledBlockSwapperCommandHandler());
            GetOrCreateButton(panelModify, new DisabledRefManCommandHandler());
            GetOrCreateButton(panelModify, new DisabledXYTCommandHandler());

            #endregion

            #region Add Import panel

            var panelImport = GetOrCreatePanel(LocalisedTexts.ImportPanelTitle);
            GetOrCreateButton(panelImport, new DisabledDWGridCommandHandler());

            #endregion

            #region Add Export panel
            var panelExport = GetOrCreatePanel(LocalisedTexts.ExportPanelTitle);
            GetOrCreateButton(panelExport, new DisabledPlotManCommandHandler());
            #endregion

            #region Add Integrations panel
            var panelIntegrations = GetOrCreatePanel(LocalisedTexts.IntegrationsPanelTitle);
            // Both handlers reduce to the button id "AttMan", since "Disabled" is stripped.
            // Passing update: true lets the available handler overwrite a disabled button that is
            // already there. The disabled branch never replaces an existing button.
            if (AttManCommandHandler.IsAvailable())
                GetOrCreateButton(panelIntegrations, new AttManCommandHandler(), update: true);
            else
                GetOrCreateButton(panelIntegrations, new DisabledAttManCommandHandler());
            #endregion

            // The PSED button goes last in the Modify panel, and only when the active profile is
            // not marked as a pure AutoCAD profile.
            if (!IsPureAcad())
            {
                GetOrCreateButton(panelModify, new DisabledPSEDCommandHandler());
            }
        }

        /// <summary>
        /// Joins the product's user registry root, "/Profiles/" and the active profile name, then
        /// turns backslashes into forward slashes before opening the key. A missing value counts as
        /// "1" and a missing key returns true, so only an explicit value other than "1" gives
        /// false.
        /// </summary>
        public static bool IsPureAcad()
        {
            var registryKey = HostApplicationServices.Current.UserRegistryProductRootKey;
            dynamic pref = Application.Preferences;
            var activeProfileName = (string)pref.Profiles.ActiveProfile;
            var activeProfilePath = registryKey + "/Profiles/" + activeProfileName;
            activeProfilePath = activeProfilePath.Replace("\\", "/");
            var key = RegistryHelper.GetRegistryKey(activeProfilePath, false);
            if (key != null)
            {
                var pureAcad = key.GetValue("IsPureAcadProfile", "1").ToString().Trim();
                key.Close();
                return pureAcad == "1";
            }
            else
            {
                return true;
            }
        }

        private static RibbonTab _tab;

        /// <summary>
        /// Panels are matched by exact source title. A new panel is appended at the end of the tab,
        /// and reading Tab here may create the tab itself.
        /// </summary>
        public static RibbonPanel GetOrCreatePanel(string title)
        {
            // find my ribbon panel
            RibbonPanel panel = Tab.Panels.FirstOrDefault(p => p.Source.Title == title);

            // if panel is not found, create the panel
            if (panel == null)
            {
                panel = new RibbonPanel()
                {
                    Source = new RibbonPanelSource()
                    {
                        Title = title
                    }
                };

                Tab.Panels.Add(panel);
            }

            return panel;
        }

        public static RibbonButton GetOrCreateButton(
            RibbonPanel panel,
            ICommand commandHandler,
            string docsLink = null,
            string iconName = null,
            bool update = false
            )
        {
            // For example, AboutCommandHandler gives "About" and DisabledXYTCommandHandler gives
            // "DisabledXYT". Substring(8) then removes the eight characters of "Disabled", leaving
            // "XYT" for the id, title, tooltip and docs keys. The default icon name keeps the full
            // name, as in "iconDisabledXYT.png".
            var buttonClassName = commandHandler.GetType().Name.Replace("CommandHandler", "");
            var transClassName = buttonClassName;
            string longTitle;
            string tooltip = "";
            if (transClassName.StartsWith("Disabled"))
            {
                transClassName = transClassName.Substring(8);
                longTitle = "↓";
                tooltip = $"{LocalisedTexts.Install} {transClassName}:{Environment.NewLine}";
            }
            else
            {
                longTitle = LocalisedTexts.ResourceManager.GetString($"BtnTitle{transClassName}", LocalisedTexts.Culture);
            }
            // Falls back to the bare name, such as "XYT", when there is no BtnTitle resource for
            // the current culture.
            if (string.IsNullOrWhiteSpace(longTitle)) longTitle = transClassName;

            if (string.IsNullOrWhiteSpace(iconName)) iconName = $"icon{buttonClassName}.png";
            // If the tooltip resource is missing, GetString returns null. Concatenating null
            // changes nothing, so a disabled button keeps just its "Install XYT:" line and any
            // other button keeps an empty tooltip.
            tooltip += LocalisedTexts.ResourceManager.GetString($"BtnTooltip{transClassName}", LocalisedTexts.Culture);
            // No culture is passed here, so ResourceManager resolves the link with the current UI
            // culture rather than LocalisedTexts.Culture.
            if (string.IsNullOrWhiteSpace(docsLink)) docsLink = LocalisedTexts.ResourceManager.GetString($"{transClassName}DocsLink");
            
            return GetOrCreateButton(panel, transClassName, longTitle, iconName, commandHandler, tooltip, docsLink, update);
        }

        internal static RibbonButton GetOrCreateButton(
            RibbonPanel panel,
            string buttonId,
            string title,
            string iconName,
            ICommand commandHandler,
            string tooltip = null,
            string docsLink = null,
            bool update = false)
        {
            // Buttons are matched by id only within this panel. An existing button is returned
            // untouched unless update is set.
            var button = (RibbonButton)panel.Source.Items.FirstOrDefault(pi => pi is RibbonButton && pi.Id == buttonId);
            if (button == null)
            {
                button = new RibbonButton()
                {
                    Id = buttonId
                };
                panel.Source.Items.Add(button);
            }
            else if (!update)
            {
                return button;
            }
            button.CommandHandler = commandHandler;
            button.Text = title;
            if (string.IsNullOrWhiteSpace(tooltip))
            {
                button.ToolTip = "";
                button.IsToolTipEnabled = false;
            }
            else
            {
                button.ToolTip = tooltip;
                button.IsToolTipEnabled = true;
            }

            if (string.IsNullOrWhiteSpace(docsLink))
            {
                button.HelpSource = null;
            }
            else
            {
                // UriKind.Absolute makes the Uri constructor throw on a relative or malformed
                // link.
                button.HelpSource = new Uri(docsLink, UriKind.Absolute);
            }

            // Find icon resource
            foreach (var resourceName in System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                // Resource names are compared by case-insensitive suffix and the first match wins.
                // If none matches, LargeImage keeps its previous value, which for a new button is
                // unset.
                if (resourceName.ToUpperInvariant().EndsWith(iconName.ToUpperInvariant()))
                {
                    var resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

                    // Load the bitmap and create a bitmap source
                    var pngDecoder = new PngBitmapDecoder(resourceStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    button.LargeImage = pngDecoder.Frames[0];
                    break;
                }
            }

            button.ShowText = true;
            button.ShowImage = true;
            button.Orientation = System.Windows.Controls.Orientation.Vertical;
            button.Size = RibbonItemSize.Standard;
            return button;
        }

        /// <summary>
        /// Run the startup App if the command line contains /NORRALINRun:
        /// </summary>
        /// <param name="StartupButtonName">App startup button</param>
        public static void StartupIfMatching(string StartupButtonName)
        {
            // Does nothing for a null or blank button name. Otherwise it compares the requested
            // app with this button name and, on a match, runs the command once at startup.
            if (string.IsNullOrWhiteSpace(StartupButtonName)) return;
            string[] args = Environment.GetCommandLineArgs();
            // The /NORRALINRun: argument is only looked at when a literal "--" argument is also
            // present. Only the first such argument is used.
            if (args != null && args.Contains("--"))
            {
                // "/NORRALINRun:3DMeasure" becomes "3DMeasure". When no argument has the prefix,
                // appName is null and AppNameMatches returns false.
                var appName = args.Where(a => a != null && a.StartsWith("/NORRALINRun:")).FirstOrDefault()?.Replace("/NORRALINRun:", "");

                // case-insensitive comparison
                if (AppNameMatches(appName, StartupButtonName))
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // The trailing space submits the command. The flags activate the document, do
                    // not wrap up inactive documents and echo the command.
                    doc.SendStringToExecute(StartupButtonName + " ", true, false, true);
                }
            }
        }

        private static bool AppNameMatches(string appName, string StartupButtonName)
        {
            if (string.IsNullOrWhiteSpace(appName)) return false;

            // Example: "NORRALINMeasure3D" becomes "measure3d", which is remapped to "3dmeasure"
            // so that it matches "/NORRALINRun:3DMeasure".
            var appID = StartupButtonName.Replace("NORRALIN", "").ToLowerInvariant();
            if (appID == "measure3d") appID = "3dmeasure";

            // For example, "NORRALINXYT" becomes "xyt" and matches "/NORRALINRun:XYT" in any
            // letter case.
            return appID == appName.ToLowerInvariant();
        }
    }
}

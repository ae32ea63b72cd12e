/*
 * The commands of the ribbon's own buttons. GetOrCreateButton names each button after its handler
 * class without "CommandHandler", so the class name is the button Id and the key of its texts. A
 * "Disabled" handler is the install prompt of a tool that is not installed.
 */
using Brimeto.AuthAPI;
using Brimeto.AuthAPI.View;
using Brimeto.Launcher;
using OwnACCL;
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Brimeto.Ribbon
{
    public abstract class RibbonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public abstract void Execute(object parameter);
    }

    public class AboutCommandHandler : RibbonCommandHandler
    {
        /// <summary>
        /// Opens the maker's site, as the account library's About command does.
        /// </summary>
        public override void Execute(object parameter) => UserStatus.Status.AboutBrimetoCommand.Execute(null);
    }

    public class FeedbackCommandHandler : RibbonCommandHandler
    {
        /// <summary>
        /// Shows the account library's feedback report.
        /// </summary>
        public override void Execute(object parameter) => ReporterDialog.ReportFeedback();
    }

    public class SupportCommandHandler : RibbonCommandHandler
    {
        /// <summary>
        /// Opens the support article of the CAD apps.
        /// </summary>
        public override void Execute(object parameter) => UserStatus.Status.OpenSSOUrlCommand.Execute(Texts.CADSupportURL);
    }

    public class AttManCommandHandler : RibbonCommandHandler
    {
        /// <summary>
        /// AttMan is installed when its template is in one of the Office template folders, where
        /// the launcher looks for it.
        /// </summary>
        public static bool IsAvailable() => OfficeUpdater.GetOfficeTemplateLocations(false, false).Any(d => File.Exists(Path.Combine(d, new AttManLauncher().TemplateName)));

        /// <summary>
        /// Opens the AttMan template.
        /// </summary>
        public override void Execute(object parameter) => new AttManLauncher().Start();
    }

    /// <summary>
    /// Installs the app named by the class name after "Disabled" (the name the button shows) from
    /// the user's app list, which is loaded first if it has not been yet.
    /// </summary>
    public abstract class DisabledCommandHandler : RibbonCommandHandler
    {
        public override async void Execute(object parameter)
        {
            var appName = GetType().Name.Replace("CommandHandler", "").Substring(8);
            var status = UserStatus.Status;
            if (!status.HasBeenInitialised) await status.Update();
            var app = status.SortedApplications.FirstOrDefault(a => a.Name == appName);
            if (app != null) await status.DoInstallUpdateApp(app, false);
        }
    }

    public class DisabledBlockSwapperCommandHandler : DisabledCommandHandler { }

    public class DisabledRefManCommandHandler : DisabledCommandHandler { }

    public class DisabledXYTCommandHandler : DisabledCommandHandler { }

    public class DisabledDWGridCommandHandler : DisabledCommandHandler { }

    public class DisabledPlotManCommandHandler : DisabledCommandHandler { }

    public class DisabledAttManCommandHandler : DisabledCommandHandler { }

    public class DisabledPSEDCommandHandler : DisabledCommandHandler { }
}

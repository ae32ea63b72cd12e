using Brimeto.CommonTools.Certs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Brimeto.AuthAPI
{
	/// <summary>
	/// The version an app's channel offers; Beta tells it came from the beta channel.
	/// </summary>
	public class CandidateVersion
	{
		public string Version { get; set; }
		public bool Beta { get; set; }
	}

	/// <summary>
	/// Installs or updates apps from their listing: when the version the app's channel offers
	/// differs from the installed one, the installer is downloaded and run, and on success the
	/// new version is recorded and the app's ZwCAD commands are registered.
	/// </summary>
	public static class GenericUpdater
	{
		public enum UpdateResult
		{
			UP_TO_DATE,
			UPDATED,
			DOWNLOAD_FAILED,
			INSTALLATION_FAILED,
		}

		public class UpdateProcess
		{
			public UpdateResult UpdateResult { get; internal set; }
			public string ExecName { get; internal set; }
			public byte[] InstallerBytes { get; internal set; }
			public bool GotInstallerBytes => InstallerBytes != null;
		}

		public static async Task<UpdateProcess> UpdateOne(string uuid, string name, bool silent)
		{
			var manager = UserStatus.Status.LeaseManagerFromUUID(uuid, name, true);
			var candidate = await manager.LatestVersion();
			var app = manager.Application;
			if (candidate == null || string.IsNullOrWhiteSpace(app?.InstallerUrl))
				return new UpdateProcess { UpdateResult = UpdateResult.DOWNLOAD_FAILED };
			if (candidate.Version == manager.InstalledVersion)
				return new UpdateProcess { UpdateResult = UpdateResult.UP_TO_DATE };

			// On the beta channel the beta build is asked for, as the config downloads do.
			var url = UserStatus.Status.FormURL(app.InstallerUrl) + (candidate.Beta ? "?beta=true" : "");
			var process = new UpdateProcess { ExecName = Path.GetFileName(new Uri(url).LocalPath), UpdateResult = UpdateResult.DOWNLOAD_FAILED };
			try
			{
				using (var wc = new WebClient())
				{
					process.InstallerBytes = await wc.DownloadDataTaskAsync(url);
				}
			}
			catch
			{
				return process;
			}

			process.UpdateResult = UpdateResult.INSTALLATION_FAILED;
			try
			{
				var installerPath = Path.Combine(Path.GetTempPath(), process.ExecName);
				File.WriteAllBytes(installerPath, process.InstallerBytes);
				// A signed installer then starts without a trust prompt.
				CodeSigning.EnsureCodeCertificates();
				using (var installer = Process.Start(new ProcessStartInfo(installerPath, silent ? "/SILENT" : "") { UseShellExecute = true }))
				{
					await Task.Run(() => installer.WaitForExit());
					if (installer.ExitCode != 0)
						return process;
				}
				if (app.JsonApp.ContainsKey("zwcad_plugins"))
					ZwCADUpdater.RegisterZwCADCommands(app.JsonApp, manager.BundleDirectory);
				manager.InstalledVersion = candidate.Version;
				process.UpdateResult = UpdateResult.UPDATED;
			}
			catch { }
			return process;
		}

		/// <summary>
		/// Updates every listed app that is installed; apps not installed are left alone.
		/// </summary>
		public static async Task<List<UpdateProcess>> Update(bool silent)
		{
			if (!UserStatus.Status.HasBeenInitialised) await UserStatus.Status.Update();
			var results = new List<UpdateProcess>();
			foreach (var app in UserStatus.Status.SortedApplications.Where(a => a.InstallInformation?.InstalledVersion != null).ToList())
				results.Add(await UpdateOne(app.Uuid, app.Name, silent));
			return results;
		}
	}
}

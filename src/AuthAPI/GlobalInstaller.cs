using Microsoft.Win32;

namespace Brimeto.AuthAPI
{
	/// <summary>
	/// Keeps the silent update of all installed apps (UserStatus.DoUpdateAllApps) registered to
	/// run when the user signs in to Windows, through this assembly loaded in PowerShell.
	/// </summary>
	public static class GlobalInstaller
	{
		const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		const string TaskName = "BrimetoAppUpdater";

		public static void EnsureStartupTask(bool enabled)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
			{
				if (!enabled)
				{
					key.DeleteValue(TaskName, false);
					return;
				}
				var assembly = typeof(GlobalInstaller).Assembly.Location;
				key.SetValue(TaskName, $"powershell.exe -NoProfile -WindowStyle Hidden -Command \"Add-Type -Path '{assembly}'; [Brimeto.AuthAPI.UserStatus]::Status.DoUpdateAllApps($true).Wait()\"");
			}
		}
	}
}

using PropertyChanged;
using System.ComponentModel;

namespace Brimeto.AuthAPI
{
	/// <summary>
	/// What is installed of an app on this machine. InstalledVersion is null until Reload reads
	/// it, and stays null while the app is not installed.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
	public class AppInstallInformation : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public string Uuid { get; private set; }
		public string Name { get; private set; }
		public string InstalledVersion { get; private set; }

		public AppInstallInformation(string uuid, string name)
		{
			Uuid = uuid;
			Name = name;
		}

		public void Reload()
		{
			InstalledVersion = UserStatus.Status.LeaseManagerFromUUID(Uuid, Name, true).InstalledVersion;
		}
	}
}

/*
 * Shared trial view model, reached through the static Model instance. Status is recomputed on each
 * read: Processing while user status is busy, otherwise Active, Available or NotAvailable from
 * Application's trial flags, checked in that order. Status and the text properties use
 * Application, so it must be set before they are read.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using PropertyChanged;
using GARVANEX;

namespace Brimeto.AuthAPI.View
{
	[AddINotifyPropertyChangedInterface]
	public class TrialFlowModel : INotifyPropertyChanged
	{
		public static TrialFlowModel Model { get; private set; } = new TrialFlowModel();

		public TrialFlowState Status
		{
			get
			{
				if (UserStatus.Status.IsBusy)
				{
					return TrialFlowState.Processing;
				}
				if (this.Application.IsTrial)
				{
					return TrialFlowState.Active;
				}
				if (this.Application.IsTrialAvailable)
				{
					return TrialFlowState.Available;
				}
				return TrialFlowState.NotAvailable;
			}
		}

		public CMLApplication Application { get; set; } = null;

		public string TrialActive
		{
			get
			{
				return string.Format(Texts.TrialActiveForApp, this.Application.Name);
			}
		}

		public string TrialAvailable
		{
			get
			{
				return string.Format(Texts.TrialAvailableForApp, this.Application.Name);
			}
		}

		public string TrialNotAvailable
		{
			get
			{
				return string.Format(Texts.TrialNotAvailableForApp, this.Application.Name);
			}
		}

		public string StartAppTest
		{
			get
			{
				return string.Format(Texts.StartTrialForApp, this.Application.Name);
			}
		}

		public SimpleRelayCommand StartTrialCommand { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public TrialFlowModel()
		{
			// After starting the trial and refreshing user status, looks up the application again
			// by Uuid. It then raises Application and Status by hand, because Status has no setter
			// of its own.
			this.StartTrialCommand = new SimpleRelayCommand(async delegate(object o)
			{
				await UserStatus.Status.UseTrialForApp(this.Application);
				await UserStatus.Status.Update();
				this.Application = UserStatus.Status.AppFromUUID(this.Application.Uuid, false);
				PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
				if (propertyChanged != null)
				{
					propertyChanged(this, new PropertyChangedEventArgs("Application"));
				}
				PropertyChangedEventHandler propertyChanged2 = this.PropertyChanged;
				if (propertyChanged2 == null)
				{
					return;
				}
				propertyChanged2(this, new PropertyChangedEventArgs("Status"));
			});
		}
	}
}

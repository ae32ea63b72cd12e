using System.Windows;

namespace Brimeto.AuthAPI
{
	#region Enums
	/// <summary>
	/// This enum is used to track the GUI status of the applications.
	/// </summary>
	public enum ApplicationGUIStatus
	{
		/// <summary>
		/// Status is Checking...
		/// </summary>
		Checking,
		/// <summary>
		/// Status is Free.
		/// </summary>
		FreeApp,
		/// <summary>
		/// Status is No license available!
		/// </summary>
		Unlicensed = 3,
		/// <summary>
		/// Status is on trial
		/// </summary>
		Trial,
		/// <summary>
		/// Status is Full license
		/// </summary>
		Licensed,
		/// <summary>
		/// Status is Get in touch
		/// </summary>
		GetInTouch,
		/// <summary>
		/// Status is Application Update Required
		/// </summary>
		AppNeedsUpdate
	}

	/// <summary>
	/// Narrows which applications are listed, either every application or only one of the two
	/// kinds.
	/// </summary>
	public enum ApplicationFilter
	{
		All,
		BIM,
		CAD
	}

	/// <summary>
	/// Tells which step the licence screen shows when a licence is not simply usable.
	/// </summary>
	public enum LicenseProgressStatus
	{
		GetInTouch,
		UseNumber,
		Slice
	}
	#endregion
}

namespace Brimeto.AuthAPI.View
{
	/// <summary>
	/// Provides the the interface for GUIs in the AuthAPI.
	/// Implement this interface to create your GUI.
	/// </summary>
	/// <typeparam name="T">The type passed as <see cref="Model"/>.</typeparam>
	public interface ICMLView<T>
	{
		/// <summary>
		/// Get or Set the model used in the implementation of the interface.
		/// </summary>
		T Model { get; set; }

		/// <summary>
		/// Show opens the view without blocking, while ShowDialog blocks and returns its nullable
		/// dialog result.
		/// </summary>
		void Show();
		bool? ShowDialog();

		bool Focus();

		/// <summary>
		/// WindowState and DataContext mirror the WPF Window members, so a Window subclass
		/// satisfies them directly.
		/// </summary>
		WindowState WindowState { get; set; }

		object DataContext { get; set; }

		/// <summary>
		/// Gets or Sets an value that can stop the AAPI from continuing, e.g. if the end-user canceled.
		/// </summary>
		bool ContinueExecution { get; set; }

		/// <summary>
		/// Informs if the GUI is shown modal or not.
		/// </summary>
		bool IsModal { get; }

		/// <summary>
		/// Runs the view's click action from code, outside a user click.
		/// </summary>
		void ExecuteOnClick();

		/// <summary>
		/// Tracks whether the view has been closed, so callers can avoid showing or focusing it
		/// again.
		/// </summary>
		bool IsClosed { get; set; }
	}

	#region Counter View
	/// <summary>
	/// Steps of the sign-in screen, with Processing shown while a request is pending.
	/// </summary>
	public enum LoginFlowState
	{
		Processing,
		Email,
		Token,
		Finished,
	}
	public enum ReportFlowState
	{
		Step1GetEmail,
		Step2Message,
		Step3ThankYou,
		Processing,
	}
	public enum TrialFlowState
	{
		Processing,
		Available,
		Active,
		NotAvailable
	}
	#endregion
}

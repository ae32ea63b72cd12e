using MaterialDesignThemes.Wpf;
using System;

namespace Brimeto.AuthAPI
{
	/// <summary>
	/// The signed-in user, read from the listing's "person" object.
	/// </summary>
	public class Person
	{
		public string Email { get; set; }
		public string Name { get; set; }
	}

	/// <summary>
	/// The user's company, read from the listing's "company" object; web is its home page.
	/// </summary>
	public class Company
	{
		public string Name { get; set; }
		public string Uuid { get; set; }
		public string web { get; set; }
	}

	/// <summary>
	/// One entry of an app's help menu; Action runs when the entry is chosen.
	/// </summary>
	public class AppHelpEntry
	{
		public PackIconKind Icon { get; set; }
		public string ToolTip { get; set; }
		public string Title { get; set; }
		public Action Action { get; set; }
	}
}

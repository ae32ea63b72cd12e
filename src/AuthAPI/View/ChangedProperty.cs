/*
 * One cached PropertyChangedEventArgs per property name the view models raise, so a setter hands
 * out the same instance each time instead of building a new one.
 */
using System.ComponentModel;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Being internal, these shared instances can be used only inside this assembly. Each field is
    /// built once, before the class is first used, and is then reused by every sender.
    /// </summary>
    internal static class ChangedProperty
    {
        /// <summary>
        /// nameof here names the field itself, so each PropertyName is exactly its field's name,
        /// for example "AppLeaseManager". Renaming a field changes the name that is raised, and
        /// listeners matching the old name stop refreshing. A newly raised property needs a field
        /// spelled exactly like that property.
        /// </summary>
        public static readonly PropertyChangedEventArgs AppLeaseManager = new PropertyChangedEventArgs(nameof(AppLeaseManager));
        public static readonly PropertyChangedEventArgs Description = new PropertyChangedEventArgs(nameof(Description));
        public static readonly PropertyChangedEventArgs Detail = new PropertyChangedEventArgs(nameof(Detail));
        public static readonly PropertyChangedEventArgs Email = new PropertyChangedEventArgs(nameof(Email));
        public static readonly PropertyChangedEventArgs Exception = new PropertyChangedEventArgs(nameof(Exception));
        public static readonly PropertyChangedEventArgs IsEnabled = new PropertyChangedEventArgs(nameof(IsEnabled));
        public static readonly PropertyChangedEventArgs IsException = new PropertyChangedEventArgs(nameof(IsException));
        public static readonly PropertyChangedEventArgs IsFeedback = new PropertyChangedEventArgs(nameof(IsFeedback));
        public static readonly PropertyChangedEventArgs IsIndeterminate = new PropertyChangedEventArgs(nameof(IsIndeterminate));
        public static readonly PropertyChangedEventArgs IsVisible = new PropertyChangedEventArgs(nameof(IsVisible));
        public static readonly PropertyChangedEventArgs MainProcess = new PropertyChangedEventArgs(nameof(MainProcess));
        public static readonly PropertyChangedEventArgs Maximum = new PropertyChangedEventArgs(nameof(Maximum));
        public static readonly PropertyChangedEventArgs Minimum = new PropertyChangedEventArgs(nameof(Minimum));
        public static readonly PropertyChangedEventArgs SendReportCommand = new PropertyChangedEventArgs(nameof(SendReportCommand));
        public static readonly PropertyChangedEventArgs SetEmailCommand = new PropertyChangedEventArgs(nameof(SetEmailCommand));
        /// <summary>
        /// Listeners match these arguments only by the name string, so a view model property raised
        /// with this field must be spelled exactly "Status".
        /// </summary>
        public static readonly PropertyChangedEventArgs Status = new PropertyChangedEventArgs(nameof(Status));
        public static readonly PropertyChangedEventArgs Subprocess = new PropertyChangedEventArgs(nameof(Subprocess));
        public static readonly PropertyChangedEventArgs UserMessage = new PropertyChangedEventArgs(nameof(UserMessage));
        public static readonly PropertyChangedEventArgs Value = new PropertyChangedEventArgs(nameof(Value));
        public static readonly PropertyChangedEventArgs WindowTitle = new PropertyChangedEventArgs(nameof(WindowTitle));
    }
}

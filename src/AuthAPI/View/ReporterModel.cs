/*
 * Drives a report dialog that collects an e-mail address and a message, or carries an exception,
 * and posts a text report to a feedback service. The flow moves through Step1GetEmail when no
 * address is known, Step2Message once one is accepted, Processing during a send and Step3ThankYou
 * afterwards. A send first fetches a challenge, answers it with a hash, then posts the text from
 * ToString as a multipart form. FlowEnding asks the owning window to close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Brimeto.AuthAPI.View
{
    public class ReporterModel : System.ComponentModel.INotifyPropertyChanged
    {
        private const string POSTAddress = "https://apps.example/api/v0.1/feedback";

        #region Events

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event EventHandler FlowEnding;

        #endregion Events

        #region Handlers

        /// <summary>
        /// Runs when the window has closed: an exception report that has not reached Step3ThankYou
        /// is sent anyway, while feedback is dropped. A send that is under way (Processing) or
        /// finished (Step3ThankYou) is not repeated.
        /// </summary>
        internal void DialogClosing(object sender, EventArgs e)
        {
            if (Status != ReportFlowState.Step3ThankYou && Status != ReportFlowState.Processing && IsException)
            {
                PerformSend(true);
            }
        }

        #endregion Handlers

        #region Ctors

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isEnabled = true;
        /// <summary>
        /// A null or blank address, including when there is no Person at all, starts at
        /// Step1GetEmail; otherwise the e-mail step is skipped.
        /// </summary>
        public ReporterModel()
        {
            Email = UserStatus.Status.Person?.Email;

            Status = string.IsNullOrWhiteSpace(Email) ? ReportFlowState.Step1GetEmail : ReportFlowState.Step2Message;
            SetEmailCommand = new SimpleRelayCommand((o) => { DoSetEmail(); });
            SendReportCommand = new SimpleRelayCommand((o) => { DoSendReport(); });
        }

        #endregion Ctors

        #region Properties

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SimpleRelayCommand setEmailCommand;
        public SimpleRelayCommand SetEmailCommand
        {
            get { return setEmailCommand; }
            private set
            {
                if (object.Equals(setEmailCommand, value))
                    return;

                setEmailCommand = value;
                PropertyChanged?.Invoke(this, ChangedProperty.SetEmailCommand);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SimpleRelayCommand sendReportCommand;
        public SimpleRelayCommand SendReportCommand
        {
            get { return sendReportCommand; }
            private set
            {
                if (object.Equals(sendReportCommand, value))
                    return;

                sendReportCommand = value;
                PropertyChanged?.Invoke(this, ChangedProperty.SendReportCommand);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ReportFlowState status;
        public ReportFlowState Status
        {
            get { return status; }
            private set
            {
                if (Equals(status, value))
                    return;

                status = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Status);
            }
        }

        public bool IsException { get { return Exception != null; } }

        public bool IsFeedback { get { return !IsException; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Exception exception = null;
        public Exception Exception
        {
            get { return exception; }
            // Also raises IsException and IsFeedback, because both are computed from this field
            // and have no setters of their own to notify.
            set
            {
                if (object.Equals(exception, value))
                    return;

                exception = value;
                PropertyChanged?.Invoke(this, ChangedProperty.IsException);
                PropertyChanged?.Invoke(this, ChangedProperty.IsFeedback);
                PropertyChanged?.Invoke(this, ChangedProperty.Exception);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string windowTitle;
        public string WindowTitle
        {
            get { return windowTitle; }
            set
            {
                if (string.Equals(windowTitle, value, StringComparison.Ordinal))
                    return;

                windowTitle = value;
                PropertyChanged?.Invoke(this, ChangedProperty.WindowTitle);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string email;
        public string Email
        {
            get { return email; }
            set
            {
                if (string.Equals(email, value, StringComparison.Ordinal))
                    return;

                email = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Email);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string usermessage;
        public string UserMessage
        {
            get { return usermessage; }
            set
            {
                if (string.Equals(usermessage, value, StringComparison.Ordinal))
                    return;

                usermessage = value;
                PropertyChanged?.Invoke(this, ChangedProperty.UserMessage);
            }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            private set
            {
                if (Equals(isEnabled, value))
                    return;

                isEnabled = value;
                PropertyChanged?.Invoke(this, ChangedProperty.IsEnabled);
            }
        }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the address in two stages, syntax with the login validation rule and then an MX
        /// lookup for its domain. Status moves to Step2Message only when valid_email is still true
        /// at the end, and IsEnabled is false for the length of the check.
        /// </summary>
        private async Task DoSetEmail()
        {
            IsEnabled = false;

            var email_validator = new LoginEmailAddressValidationRule();
            bool valid_email = !string.IsNullOrWhiteSpace(Email) && email_validator.Validate(Email, Texts.Culture).IsValid;

            if (valid_email)
            {
                // If splitting or the lookup throws, valid_email keeps the syntax result, so a
                // syntactically valid address still advances.
                try
                {
                    // Takes the text between the first and second '@', trimmed, so surrounding
                    // spaces do not reach the lookup.
                    string domain = Email.Split('@')[1].Trim();

                    valid_email = await GenericEmailAddressValidationRule.CheckMX(domain);


                    // Stores the lookup result per domain in the shared cache, then raises
                    // PropertyChanged for Email so bindings on it refresh after the cache entry
                    // exists.
                    GenericEmailAddressValidationRule.DomainCache[domain] = valid_email;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Email)));
                }
                catch { }
            }
            if (valid_email)
            {
                Status = ReportFlowState.Step2Message;
            }

            IsEnabled = true;
        }

        /// <summary>
        /// Waits two seconds after the send so Step3ThankYou stays on screen before FlowEnding
        /// closes the window.
        /// </summary>
        private async Task DoSendReport()
        {
            Status = ReportFlowState.Processing;
            await PerformSend();
            await Task.Delay(2000);
            FlowEnding?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Status becomes Step3ThankYou after every call, whether or not the post reached the
        /// service, because ActualSend catches every exception.
        /// </summary>
        private async Task PerformSend(bool overridden = false)
        {
            await ActualSend(overridden);

            Status = ReportFlowState.Step3ThankYou;
        }

        /// <summary>
        /// A GET returns a challenge as comma-separated parts, and the answer is the lowercase hex
        /// MD5 of the first two joined. The POST carries the first part as id, the answer as
        /// response, the title as subject and ToString() as message. A failure before posting
        /// returns early; a failed POST is ignored.
        /// </summary>
        private async Task ActualSend(bool overridden)
        {
            try
            {
                string ch1; string chres;

                using (HttpClient client = new HttpClient())
                {
                    try
                    {
                        HttpResponseMessage response = await client.GetAsync(POSTAddress);
                        response.EnsureSuccessStatusCode();

                        Task<string> responseString = response.Content.ReadAsStringAsync();
                        // For a body "abc,xyz", ch1 is "abc" and the hash input is "abcxyz"; a
                        // body without a comma makes res[1] throw, which the catch below turns
                        // into a return.
                        var res = responseString.Result.Split(',');
                        ch1 = res[0];
                        var ch2 = res[1];
                        MD5 md5 = MD5.Create();
                        byte[] bs = Encoding.ASCII.GetBytes(ch1 + ch2);
                        byte[] hash = md5.ComputeHash(bs);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hash.Length; i++)
                        {
                            // "X2" renders each byte as two uppercase hex digits, so 0x0F becomes
                            // "0F" and then "0f" after ToLower; the 16-byte digest becomes 32
                            // characters.
                            sb.Append(hash[i].ToString("X2"));
                        }
                        chres = sb.ToString().ToLower();

                    }
                    catch (Exception e)
                    {
                        return;
                    }
                }

                HttpRequestMessage uploadMessage = new HttpRequestMessage(HttpMethod.Post, POSTAddress);

                MultipartFormDataContent form = new MultipartFormDataContent
                {
                    { new StringContent(ch1), "id" },
                    { new StringContent(chres), "response" },
                    { new StringContent(WindowTitle), "subject" },
                    { new StringContent(ToString()), "message" },
                };

                uploadMessage.Headers.ExpectContinue = false;

                uploadMessage.Content = form;

                using (HttpClient uploadClient = new HttpClient())
                {
                    try
                    {
                        await uploadClient.SendAsync(uploadMessage);
                    }
                    catch { }
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the text posted as the message field: the user's words under the address or
        /// AnonymousUser, then the UTC time in the universal sortable pattern and the window title,
        /// then, for exception reports, the exception chain. The final Trim drops the trailing
        /// blank lines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder report = new StringBuilder();

            string author = string.IsNullOrWhiteSpace(Email) ? "AnonymousUser" : Email;
            string message = string.IsNullOrWhiteSpace(UserMessage) ? string.Empty : UserMessage;

            report.AppendLine("[User Explanation]").AppendLine().AppendLine($"{author} said").AppendLine(message).AppendLine()
                .AppendLine("------------------------------")
                .AppendLine();

            report.AppendLine("[General Info]").AppendLine().AppendLine($"Datetime: {DateTime.UtcNow.ToString(System.Globalization.DateTimeFormatInfo.CurrentInfo.UniversalSortableDateTimePattern)}")
                .AppendLine($"Application: {WindowTitle}");

            if (IsException)
            {
                report.AppendLine("[Exceptions]");

                report.AppendLine().AppendLine("--------------------").AppendLine();

                // There is one heading only; inner exceptions are listed inside this one entry.
                report.AppendLine("[Exception Info 1]")
                    .AppendLine().AppendLine(ExceptionHierarchyToString(Exception));

                report.AppendLine()
                    .AppendLine("------------------------------")
                    .AppendLine();
            }

            return report.ToString().Trim();
        }

        /// <summary>
        /// Walks the InnerException chain outward to inward, writing type, message, source and any
        /// stack trace. For a chain of three the headings are "Top-level Exception", "Inner
        /// Exception 1" and "Inner Exception 2": index is post-incremented, so only the first pass
        /// compares 0. TrimEnd removes the blank lines after the last entry.
        /// </summary>
        private static string ExceptionHierarchyToString(Exception exception)
        {
            Exception ex = exception;
            StringBuilder report = new StringBuilder();
            int index = 0;

            while (ex != null)
            {
                if (index++ == 0)
                    report.AppendLine("Top-level Exception");
                else
                    report.AppendLine("Inner Exception " + (index - 1));

                report.AppendLine("Type:        " + ex.GetType()?.ToString())
                    .AppendLine("Message:     " + ex.Message)
                    .AppendLine("Source:      " + ex.Source);

                if (ex.StackTrace is not null)
                    report.AppendLine("Stack Trace: " + ex.StackTrace.Trim());

                report.AppendLine();
                report.AppendLine();

                ex = ex.InnerException;
            }

            return report.ToString().TrimEnd();
        }

        #endregion Methods
    }
}

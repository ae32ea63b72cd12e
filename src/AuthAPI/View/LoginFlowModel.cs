/*
 * View model for the email-then-token login. Commands run DoGetToken and DoVerifyToken, which move
 * Status through Email, Processing, Token and Finished and keep IsEnabled false while a request is
 * pending. The consent flags gate the token request, the email is checked by format and then by an
 * MX lookup, and server replies can supply a company logo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Brimeto.AuthAPI.View;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using GARVANEX;

namespace Brimeto.AuthAPI.View
{
	[AddINotifyPropertyChangedInterface]
	public class LoginFlowModel : INotifyPropertyChanged
	{
		public SimpleRelayCommand GoBackCommand { get; private set; }

		public SimpleRelayCommand GetTokenCommand { get; private set; }

		public SimpleRelayCommand VerifyTokenCommand { get; private set; }

		public string Email { get; set; }

		public string Token { get; set; }

		public bool FirstClick { get; set; } = true;

		public bool? ConsentSendData { get; set; }

		public bool? AcceptPrivacyPolicy { get; set; }

		/// <summary>
		/// True before the first send attempt. After that it needs both boxes ticked; for example,
		/// consent true with policy null gives false.
		/// </summary>
		public bool AllowSending
		{
			get
			{
				return this.FirstClick || (this.ConsentSendData.GetValueOrDefault() && this.AcceptPrivacyPolicy.GetValueOrDefault());
			}
		}

		public string CompanyLogoUrl { get; set; }

		public LoginFlowState Status { get; set; } = LoginFlowState.Processing;

		public bool IsEnabled { get; private set; } = true;

		public LoginFlowModel()
		{
			this.GetTokenCommand = new SimpleRelayCommand(delegate(object o)
			{
				this.DoGetToken();
			});
			this.VerifyTokenCommand = new SimpleRelayCommand(delegate(object o)
			{
				this.DoVerifyToken(o);
			});
			this.GoBackCommand = new SimpleRelayCommand(delegate(object o)
			{
				this.Status = LoginFlowState.Email;
			});
		}

		private async void DoGetToken()
		{
			this.IsEnabled = false;
			LoginEmailAddressValidationRule email_validator = new LoginEmailAddressValidationRule();
			bool valid_email = !string.IsNullOrWhiteSpace(this.Email) && email_validator.Validate(this.Email, Texts.Culture).IsValid;
			this.FirstClick = false;
			// A missing or false consent stops the request here. Null flags become false, and
			// because FirstClick is now false, AllowSending stays false until both are ticked.
			if (this.ConsentSendData == null || this.AcceptPrivacyPolicy == null || (this.ConsentSendData != null && !this.ConsentSendData.Value) || (this.AcceptPrivacyPolicy != null && !this.AcceptPrivacyPolicy.Value))
			{
				if (this.ConsentSendData == null)
				{
					this.ConsentSendData = false;
				}
				if (this.AcceptPrivacyPolicy == null)
				{
					this.AcceptPrivacyPolicy = false;
				}
				this.IsEnabled = true;
			}
			else
			{
				if (valid_email)
				{
					try
					{
						// Any failure here is swallowed, such as an address with nothing after '@'
						// or a failed lookup, and valid_email keeps the format result. Raising
						// Email makes bindings re-read it after the cache update.
						string domain = this.Email.Split('@')[1].Trim();
						valid_email = await GenericEmailAddressValidationRule.CheckMX(domain);
						GenericEmailAddressValidationRule.DomainCache[domain] = valid_email;
						if (this.PropertyChanged != null)
						{
							this.PropertyChanged(this, new PropertyChangedEventArgs("Email"));
						}
					}
					catch
					{
					}
				}
				if (valid_email)
				{
					this.Status = LoginFlowState.Processing;
					JObject res = await UserStatus.Status.RequestToken(this.Email);
					// Waits a fixed 1.5 seconds after the reply. If generated_token is not true,
					// Status stays Processing.
					await Task.Delay(1500);
					if (!res["company_logo"].IsNullOrEmpty())
					{
						this.CompanyLogoUrl = (string)res["company_logo"];
					}
					if (!res["generated_token"].IsNullOrEmpty() && (bool)res["generated_token"])
					{
						this.Status = LoginFlowState.Token;
					}
				}
				this.IsEnabled = true;
			}
		}

		/// <summary>
		/// Only a token that passes the validator is sent. Success clears it, marks the flow
		/// Finished and closes the dialog host found from the command parameter; a null reply or an
		/// invalid_token reply returns to the token step.
		/// </summary>
		private async void DoVerifyToken(object o)
		{
			this.IsEnabled = false;
			TokenValidationRule token_validator = new TokenValidationRule();
			bool valid_token = !string.IsNullOrWhiteSpace(this.Token) && token_validator.Validate(this.Token, Texts.Culture).IsValid;
			if (valid_token)
			{
				this.Status = LoginFlowState.Processing;
				JObject res = await UserStatus.Status.AttemptLogin(this.Email, this.Token);
				if (res != null && res["invalid_token"].IsNullOrEmpty())
				{
					this.Token = "";
					this.Status = LoginFlowState.Finished;
					CMLDialogHost dh = UserStatus.Status.GetDialogHost(o);
					if (dh != null)
					{
						dh.IsOpen = false;
					}
				}
				else
				{
					this.Status = LoginFlowState.Token;
				}
			}
			this.IsEnabled = true;
		}

		/// <summary>
		/// Keeps the current logo when the JSON has none or a blank one.
		/// </summary>
		public void UpdateFromJson(JObject jo)
		{
			if (!jo["company_logo"].IsNullOrEmpty() && !string.IsNullOrWhiteSpace((string)jo["company_logo"]))
			{
				this.CompanyLogoUrl = (string)jo["company_logo"];
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}

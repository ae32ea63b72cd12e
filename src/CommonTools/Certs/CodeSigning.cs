using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Brimeto.CommonTools.Certs
{
	/// <summary>
	/// Installs embedded certificates into the current user's stores only. No machine-wide store is
	/// touched.
	/// </summary>
	public static class CodeSigning
	{
		/// <summary>
		/// to avoid a dialog box, add our code signing certs and their issuers
		/// to the user's CurrentUser certificate stores
		/// </summary>
		public static void EnsureCodeCertificates()
		{
			// Issuer certificates go into the intermediate authority store so that chains for the
			// publisher certificates can be built.
			var caStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
			caStore.Open(OpenFlags.ReadWrite);
			string[] sectigo_certs = {
				"cert_sectigo_exp2029.cer",
				"cert_sectigo_exp2031.cer",
				"cert_sectigo_exp2036.cer",
			};
			foreach (var certName in sectigo_certs)
			{
				var cert = GetEmbeddedCert(certName);
				caStore.Add(cert);
			}
			caStore.Close();

			// Publisher certificates in TrustedPublisher are what let code signed with them load
			// without a trust prompt.
			var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			string[] brimeto_certs = {
				"cert_brimeto_exp2022.cer",
				"cert_brimeto_exp2025.cer",
			};
			foreach (var certName in brimeto_certs)
			{
				var cert = GetEmbeddedCert(certName);
				store.Add(cert);
			}
			store.Close();
		}

		/// <summary>
		/// get an X.509 certificate, turn it into an instance and return it
		/// cert resource path is relative to our root namespace
		/// </summary>
		/// <param name="certResource"></param>
		/// <returns></returns>
		public static X509Certificate2 GetEmbeddedCert(string certResource)
		{
			var thisAssembly = Assembly.GetExecutingAssembly();
			byte[] certData;
			using (var mem = new MemoryStream())
			{
				// Resource names are this namespace plus the file name, so each .cer file must be
				// embedded under this namespace.
				string resource = $"{typeof(CodeSigning).Namespace}.{certResource}";
				thisAssembly.GetManifestResourceStream(resource).CopyTo(mem);
				certData = mem.ToArray();
			}

			return new X509Certificate2(certData);
		}
	}
}

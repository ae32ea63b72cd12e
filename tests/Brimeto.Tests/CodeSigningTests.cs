/*
 * Checks that CodeSigning.EnsureCodeCertificates puts its embedded certificates into the current
 * user's stores. The issuer certificates must be in the intermediate store, and the publisher
 * certificates must be in the trusted publishers store and not in the intermediate one.
 * Certificates are compared by thumbprint, read through GetEmbeddedCert and the Read helper.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Brimeto.CommonTools.Certs;
using Xunit;

namespace Brimeto.Tests
{
    public class CodeSigningTests
    {
        /// <summary>
        /// The store's certificates are copied into an array before the store is closed, so the
        /// result can be used after Close.
        /// </summary>
        static X509Certificate2[] Read(StoreName name)
        {
            var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certs = store.Certificates.Cast<X509Certificate2>().ToArray();
            store.Close();
            return certs;
        }

        [Fact]
        public void IssuersGoToIntermediateStoreAndPublishersToTrustedPublishers()
        {
            CodeSigning.EnsureCodeCertificates();

            var issuers = new[] { "cert_sectigo_exp2029.cer", "cert_sectigo_exp2031.cer", "cert_sectigo_exp2036.cer" }
                .Select(n => CodeSigning.GetEmbeddedCert(n).Thumbprint);
            var publishers = new[] { "cert_brimeto_exp2022.cer", "cert_brimeto_exp2025.cer" }
                .Select(n => CodeSigning.GetEmbeddedCert(n).Thumbprint);
            var intermediate = Read(StoreName.CertificateAuthority).Select(c => c.Thumbprint).ToList();
            var trusted = Read(StoreName.TrustedPublisher).Select(c => c.Thumbprint).ToList();

            // Every issuer is checked, and each publisher must be in the trusted store but not in
            // the intermediate one.
            Assert.All(issuers, t => Assert.Contains(t, intermediate));
            Assert.All(publishers, t => Assert.Contains(t, trusted));
            Assert.All(publishers, t => Assert.DoesNotContain(t, intermediate));
        }
    }
}

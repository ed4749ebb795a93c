// Stand-in for the app's web services, which can't be had here: the CA and the per-host TLS certificates.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Server
{
    /// <summary>
    /// One CA per process (so a second server in the same test process writes the same CA, which
    /// .NET may already have loaded), and one certificate per host, signed by it.
    /// </summary>
    public sealed class CertificateAuthority
    {
        private static readonly Lazy<CertificateAuthority> shared = new Lazy<CertificateAuthority>(() => new CertificateAuthority());
        public static CertificateAuthority Shared { get { return shared.Value; } }

        private readonly RSA caKey;
        private readonly X509Certificate2 caCertificate;
        private readonly ConcurrentDictionary<string, X509Certificate2> hostCertificates =
            new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

        private CertificateAuthority()
        {
            caKey = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=AlneZa stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            DateTimeOffset now = DateTimeOffset.UtcNow;
            caCertificate = request.CreateSelfSigned(now.AddDays(-2), now.AddYears(10));
        }

        public string CaPem()
        {
            return caCertificate.ExportCertificatePem() + "\n";
        }

        public X509Certificate2 ForHost(string host)
        {
            return hostCertificates.GetOrAdd(host, MakeHostCertificate);
        }

        private X509Certificate2 MakeHostCertificate(string host)
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(caCertificate, true, false));
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());

                byte[] serial = RandomNumberGenerator.GetBytes(16);
                serial[0] &= 0x7F;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                using (X509Certificate2 bare = request.Create(caCertificate, now.AddDays(-1), now.AddYears(2), serial))
                using (X509Certificate2 withKey = bare.CopyWithPrivateKey(key))
                {
                    // A PFX round trip gives a certificate whose key SslStream can always use.
                    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}

// Part of the HTTPS stand-ins (DataExchangeHub, IdentityProvider, PlayService with https): the self-signed certificate
// each makes at start for 127.0.0.1 (also the IdentityProvider's token-signing certificate).
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

static class SelfSignedCertificate
{
    /// <summary>A certificate for 127.0.0.1 with the given subject, valid from yesterday for a year, with its key.</summary>
    public static X509Certificate2 Make(string subject)
    {
        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using (var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }
    }
}

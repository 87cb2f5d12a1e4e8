/*
 * Runs a two-step challenge-response sign-in for hosting management. BeginSignIn stores 40 random
 * bytes plus a timestamp under a Base64 key, with a one-minute expiry and the client's address.
 * SignIn looks that key up and rejects reported errors, address changes, expiry and missing
 * fields. It then verifies an RSA SHA-512 signature over the stored bytes followed by the
 * username, and on success consumes the key and returns a management identity. RemoveExpiredKeys
 * sweeps challenges that no sign-in consumed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Common;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Security.Management
{
    public static class ManagementAuthUtil
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (ManagementAuthUtil));

        /// <summary>
        /// Only the public half of the key is held, so this code can check signatures but never
        /// produce them.
        /// </summary>
        private const string PublicRsaKey =
            @"<RSAKeyValue><Modulus>6ggLkAeKr+dtYyPinCFw4lDgGwQJgJ8p6aa/ydRcpCY5VyeRZpHXIFjBf4Y9IgXb+/w+KWK8HALPt+D6FQsgEg9qT3LRF/u0Zx+Qtt6CA+N9G/gbG4Tb7gydtpVXiHglGVkXpre6UrO0YAauNCyYUjBVk7wIVWErtWF4fO7pkl6CA5xlHaW6ix3jMHszQugPesX07hQAGvFOewLDqtyWpSgcPzOQJv0RIBZ2KeiW5tjRQ/4Nh/qPC62dyiitXLWPtJy8OB5TIMkppKaRfKONhpsrezSTyrlAw8yD/HCL95WfKZY3biD6g2uBBqvDp0kT/tMbXiAoP/QDbH9Ozjs59k0WT8tYcUapHadbKEyvVcQTHJpDGsYmKREi4upI0koAyJzdN8Nf0z+cbEO3hmRfOPxSoCxNxRyGifQs2seqyGUs0oAxhAZde+itowEZEMV+Tz9LutXfimqonOvtQiwYmNMcQVKTXsExcw+SZyUt5ZHbhP70qMACgQlvbzXRHmniSvnz9dZLEzbnrszBTx8gHBbkDDIK63l2fWyP2glw33VPs8WjFCugaRM56lcI0cFrEx6Af2czgGjo1fKt74j5qiFPL8l4xIbzRYIVD1gXpb9JDJDJOt9Puywuu8OBJGLto52OQoEqlL6NLMZp2rsfJAVmpfd3y/UOLGjZLY5KkFk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Pending challenges keyed by the Base64 key and shared by all requests in the process; an
        /// entry lives until SignIn removes it or RemoveExpiredKeys finds it past Expires.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ManagementSignInData> ManagementSignInRequests =
            new ConcurrentDictionary<string, ManagementSignInData>();

        private static readonly TimeSpan ManagementSignInTimeout = TimeSpan.FromMinutes(1);

        public static ClaimsIdentity SignIn(HttpRequestBase request, HostingManagementAuthModel model, out ManagementSignInData sid)
        {
            // Out writes reach the caller's variable at once, so a caller that catches the
            // exception sees null for an unknown key and the entry, with its ReturnUrl, for later
            // failures.
            sid = null;

            if (!ManagementSignInRequests.ContainsKey(model.Key))
            {
                Log.Warn(
                    $"Management sign in from {request.UserHostAddress} provided unknown key '{model.Key}'. Current #keys {ManagementSignInRequests.Count} ({ManagementSignInRequests.Keys.Csv()}).");
                throw new QuasaRoException("Key not found");
            }

            sid = ManagementSignInRequests[model.Key];

            // A non-empty Error from the form ends the attempt: the key is dropped and the error
            // text becomes the exception message.
            if (!String.IsNullOrEmpty(model.Error))
            {
                ManagementSignInRequests.TryRemove(model.Key, out sid);
                throw new QuasaRoException(model.Error);
            }

            if (sid.UserHostAddress != request.UserHostAddress)
            {
                Log.Warn("Management sign in changed UserHostAddress (from '" + sid.UserHostAddress + "' to '" +
                         request.UserHostAddress + "')");
                ManagementSignInRequests.TryRemove(model.Key, out sid);
                // The rejection messages differ only by trailing dots: none for an address change,
                // one for expiry, two for a missing signature, three for a bad signature.
                throw new QuasaRoException("Key expired");
            }

            if (DateTime.UtcNow > sid.Expires)
            {
                Log.Warn($"Management sign in from {request.UserHostAddress} Expired with {DateTime.UtcNow.Subtract(sid.Expires)}");
                ManagementSignInRequests.TryRemove(model.Key, out sid);
                throw new QuasaRoException("Key expired.");
            }

            if (string.IsNullOrEmpty(model.Signature))
            {
                ManagementSignInRequests.TryRemove(model.Key, out sid);
                throw new QuasaRoException("Key expired..");
            }

            if (string.IsNullOrEmpty(model.Username))
            {
                ManagementSignInRequests.TryRemove(model.Key, out sid);
                throw new QuasaRoException("Invalid login.");
            }

            var rsaCsp = new RSACryptoServiceProvider();
            rsaCsp.FromXmlString(PublicRsaKey);

            // A Signature that is not valid Base64 throws FormatException here, before any
            // TryRemove, so the entry stays until it expires.
            var signature = Convert.FromBase64String(model.Signature);
            var username = Encoding.UTF8.GetBytes(model.Username);

            //Sign the data with username appended
            var data = sid.Data.Concat(username).ToArray();

            // VerifyData hashes with SHA-512 and checks a PKCS#1 v1.5 signature; it passes only if
            // the signer signed exactly the 48 stored bytes followed by the username's UTF-8
            // bytes, e.g. 51 bytes for "ops".
            if (!rsaCsp.VerifyData(data, signature, HashAlgorithmName.SHA512,
                RSASignaturePadding.Pkcs1))
            {
                Log.Warn("Management sign in from " + request.UserHostAddress + " Failed with invalid signature");
                ManagementSignInRequests.TryRemove(model.Key, out sid);
                throw new QuasaRoException("Key expired...");
            }

            // A successful sign-in consumes the key, so each challenge can be used only once.
            // The identity is built with fixed values apart from the username.
            if (!ManagementSignInRequests.TryRemove(model.Key, out sid))
            {
                // Reached when a concurrent request with the same key removed it after the checks
                // above; only one of them gets the identity.
                throw new QuasaRoException("Key not found");
            }

            // Username "ops" yields the name "Management ops"; the identity's authentication type
            // is ApplicationCookie.
            return new ClaimsIdentity(new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, "8B2152E7-C085-4DA8-9CC0-F085C8E66EEA"),
                new Claim(ClaimTypes.Name, "Management " + model.Username),
                new Claim(ClaimTypes.Country, "Sweden"),
                new Claim(ClaimTypes.Surname, "OP"),
                new Claim(ClaimTypes.Email, "support@vendor.example"),
                new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/hostManagementClaimType", "true"),
                new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true")
            }, "ApplicationCookie");
        }

        /// <summary>
        /// Enumerating Keys works on a snapshot, so concurrent adds and removes don't disturb the
        /// loop; Tried exceeds Removed when a concurrent SignIn removes an expired key first.
        /// </summary>
        public static void RemoveExpiredKeys()
        {
            var startCount = ManagementSignInRequests.Count;
            int triede = 0;
            int removed = 0;
            foreach (var key in ManagementSignInRequests.Keys)
            {
                ManagementSignInData sui;
                if (ManagementSignInRequests.TryGetValue(key, out sui))
                {
                    if (DateTime.UtcNow > sui.Expires)
                    {
                        triede++;
                        if (ManagementSignInRequests.TryRemove(key, out sui))
                        {
                            removed++;
                        }
                    }
                }
            }
            var endCount = ManagementSignInRequests.Count;

            Log.Debug($"RemoveExpiredKeys: Before {startCount}, After {endCount}, Tried: {triede}, Removed: {removed}");
        }

        public static ManagementSignInData BeginSignIn(HttpRequestBase request, HostingManagementAuthModel model)
        {
            // ToBinary packs the UTC time into 64 bits, which become the last 8 of Data's 48
            // bytes, in this machine's byte order.
            model.Timestamp = DateTime.UtcNow.ToBinary();
            var rnd = GetRandomData(40);
            // 40 bytes encode to a 56-character key ending in "==".
            model.Key = Convert.ToBase64String(rnd);

            var data = rnd.Concat(BitConverter.GetBytes(model.Timestamp)).ToArray();

            var mid = new ManagementSignInData
                          {
                              Data = data,
                              Expires = DateTime.UtcNow.Add(ManagementSignInTimeout),
                              UserHostAddress = request.UserHostAddress,
                              ReturnUrl = model.ReturnUrl
                          };

            // TryAdd fails only when the random key already exists; this challenge is then
            // returned but not stored.
            if (!ManagementSignInRequests.TryAdd(model.Key, mid))
            {
                Log.Warn("Failed to add key:" + model.Key + " to management sign in requests");
            }

            return mid;
        }

        private static byte[] GetRandomData(int length)
        {
            var rnd = new byte[length];
            new RNGCryptoServiceProvider().GetBytes(rnd);
            return rnd;
        }
    }

    /// <summary>
    /// Per-challenge state shared between BeginSignIn and SignIn.
    /// </summary>
    public class ManagementSignInData
    {
        public byte[] Data { get; set; }

        public DateTime Expires { get; set; }

        public string UserHostAddress { get; set; }

        public string ReturnUrl { get; set; }
    }
}

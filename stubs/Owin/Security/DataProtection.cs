// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// data protection over System.Web's MachineKey.Protect, and the ticket format (serializer + protector) used by
// the cookie and OAuth middleware.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Web.Security;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.DataHandler.Serializer;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    /// <summary>Protects with System.Web's MachineKey (encrypted and signed with the machine key of the configuration).</summary>
    public class MachineKeyDataProtectionProvider : IDataProtectionProvider
    {
        public virtual IDataProtector Create(params string[] purposes)
        {
            return new MachineKeyDataProtector(purposes);
        }
    }

    internal class MachineKeyDataProtector : IDataProtector
    {
        private readonly string[] _purposes;

        public MachineKeyDataProtector(params string[] purposes)
        {
            _purposes = purposes ?? new string[0];
        }

        public byte[] Protect(byte[] userData)
        {
            return MachineKey.Protect(userData, _purposes);
        }

        /// <summary>Data protected with other purposes or another key gives null.</summary>
        public byte[] Unprotect(byte[] protectedData)
        {
            try
            {
                return MachineKey.Unprotect(protectedData, _purposes);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler.Encoder
{
    public interface ITextEncoder
    {
        string Encode(byte[] data);
        byte[] Decode(string text);
    }

    public static class TextEncodings
    {
        public static ITextEncoder Base64Url { get; } = new Base64UrlTextEncoder();
    }

    public class Base64UrlTextEncoder : ITextEncoder
    {
        public string Encode(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public byte[] Decode(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            string s = text.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler.Serializer
{
    public interface IDataSerializer<TModel>
    {
        byte[] Serialize(TModel model);
        TModel Deserialize(byte[] data);
    }

    /// <summary>Writes a ticket (identity, its claims and the properties) as gzipped binary.</summary>
    public class TicketSerializer : IDataSerializer<AuthenticationTicket>
    {
        private const int FormatVersion = 1;

        public virtual byte[] Serialize(AuthenticationTicket model)
        {
            using (var memory = new MemoryStream())
            {
                using (var compression = new GZipStream(memory, CompressionLevel.Optimal))
                using (var writer = new BinaryWriter(compression))
                {
                    Write(writer, model);
                }
                return memory.ToArray();
            }
        }

        public virtual AuthenticationTicket Deserialize(byte[] data)
        {
            using (var memory = new MemoryStream(data))
            using (var compression = new GZipStream(memory, CompressionMode.Decompress))
            using (var reader = new BinaryReader(compression))
            {
                return Read(reader);
            }
        }

        public static void Write(BinaryWriter writer, AuthenticationTicket model)
        {
            writer.Write(FormatVersion);
            ClaimsIdentity identity = model.Identity;
            writer.Write(identity.AuthenticationType ?? string.Empty);
            writer.Write(identity.NameClaimType ?? string.Empty);
            writer.Write(identity.RoleClaimType ?? string.Empty);
            List<Claim> claims = identity.Claims.ToList();
            writer.Write(claims.Count);
            foreach (Claim claim in claims)
            {
                writer.Write(claim.Type);
                writer.Write(claim.Value);
                writer.Write(claim.ValueType ?? string.Empty);
                writer.Write(claim.Issuer ?? string.Empty);
                writer.Write(claim.OriginalIssuer ?? string.Empty);
            }
            writer.Write(model.Properties.Dictionary.Count);
            foreach (KeyValuePair<string, string> property in model.Properties.Dictionary)
            {
                writer.Write(property.Key);
                writer.Write(property.Value ?? string.Empty);
            }
        }

        public static AuthenticationTicket Read(BinaryReader reader)
        {
            if (reader.ReadInt32() != FormatVersion)
            {
                return null;
            }
            string authenticationType = reader.ReadString();
            string nameClaimType = reader.ReadString();
            string roleClaimType = reader.ReadString();
            int count = reader.ReadInt32();
            var claims = new List<Claim>(count);
            for (int i = 0; i < count; i++)
            {
                string type = reader.ReadString();
                string value = reader.ReadString();
                string valueType = reader.ReadString();
                string issuer = reader.ReadString();
                string originalIssuer = reader.ReadString();
                claims.Add(new Claim(type, value, valueType, issuer, originalIssuer));
            }
            var identity = new ClaimsIdentity(claims, authenticationType.Length == 0 ? null : authenticationType, nameClaimType, roleClaimType);
            int propertyCount = reader.ReadInt32();
            var properties = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < propertyCount; i++)
            {
                string key = reader.ReadString();
                properties[key] = reader.ReadString();
            }
            return new AuthenticationTicket(identity, new AuthenticationProperties(properties));
        }
    }
}

namespace Microsoft.Owin.Security
{
    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    public class SecureDataFormat<TData> : ISecureDataFormat<TData>
    {
        private readonly IDataSerializer<TData> _serializer;
        private readonly IDataProtector _protector;
        private readonly ITextEncoder _encoder;

        public SecureDataFormat(IDataSerializer<TData> serializer, IDataProtector protector, ITextEncoder encoder)
        {
            _serializer = serializer;
            _protector = protector;
            _encoder = encoder;
        }

        public string Protect(TData data)
        {
            return _encoder.Encode(_protector.Protect(_serializer.Serialize(data)));
        }

        /// <summary>Text that is not protected data of this format gives default(TData).</summary>
        public TData Unprotect(string protectedText)
        {
            try
            {
                if (protectedText == null) return default(TData);
                byte[] protectedData = _encoder.Decode(protectedText);
                if (protectedData == null) return default(TData);
                byte[] userData = _protector.Unprotect(protectedData);
                if (userData == null) return default(TData);
                return _serializer.Deserialize(userData);
            }
            catch (Exception)
            {
                return default(TData);
            }
        }
    }

    public class TicketDataFormat : SecureDataFormat<AuthenticationTicket>
    {
        public TicketDataFormat(IDataProtector protector)
            : base(new TicketSerializer(), protector, TextEncodings.Base64Url)
        {
        }
    }
}

// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// PathString, QueryString and HostString.
using System;
using System.Linq;

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        public static readonly PathString Empty = new PathString(string.Empty);

        private readonly string _value;

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
                throw new ArgumentException("The path in 'value' must start with '/'.", nameof(value));
            _value = value;
        }

        public string Value { get { return _value; } }

        public bool HasValue { get { return !string.IsNullOrEmpty(_value); } }

        public override string ToString()
        {
            return ToUriComponent();
        }

        public string ToUriComponent()
        {
            return HasValue ? string.Join("/", _value.Split('/').Select(Uri.EscapeDataString)) : string.Empty;
        }

        public static PathString FromUriComponent(string uriComponent)
        {
            return new PathString(Uri.UnescapeDataString(uriComponent));
        }

        public static PathString FromUriComponent(Uri uri)
        {
            return new PathString("/" + uri.GetComponents(UriComponents.Path, UriFormat.Unescaped));
        }

        public bool StartsWithSegments(PathString other)
        {
            PathString remaining;
            return StartsWithSegments(other, out remaining);
        }

        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            string value1 = Value ?? string.Empty;
            string value2 = other.Value ?? string.Empty;
            if (value1.StartsWith(value2, StringComparison.OrdinalIgnoreCase))
            {
                if (value1.Length == value2.Length || value1[value2.Length] == '/')
                {
                    remaining = new PathString(value1.Substring(value2.Length));
                    return true;
                }
            }
            remaining = Empty;
            return false;
        }

        public PathString Add(PathString other)
        {
            return new PathString(Value + other.Value);
        }

        public string Add(QueryString other)
        {
            return ToUriComponent() + other.ToUriComponent();
        }

        public bool Equals(PathString other)
        {
            return string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);
        }

        public bool Equals(PathString other, StringComparison comparisonType)
        {
            return string.Equals(_value, other._value, comparisonType);
        }

        public override bool Equals(object obj)
        {
            return obj is PathString && Equals((PathString)obj);
        }

        public override int GetHashCode()
        {
            return _value != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(_value) : 0;
        }

        public static bool operator ==(PathString left, PathString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PathString left, PathString right)
        {
            return !left.Equals(right);
        }

        public static PathString operator +(PathString left, PathString right)
        {
            return left.Add(right);
        }

        public static string operator +(PathString left, QueryString right)
        {
            return left.Add(right);
        }
    }

    public struct QueryString : IEquatable<QueryString>
    {
        public static readonly QueryString Empty = new QueryString(string.Empty);

        private readonly string _value;

        /// <summary>The query without its leading '?'.</summary>
        public QueryString(string value)
        {
            _value = value;
        }

        public QueryString(string name, string value)
        {
            _value = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? string.Empty);
        }

        public string Value { get { return _value; } }

        public bool HasValue { get { return !string.IsNullOrWhiteSpace(_value); } }

        public override string ToString()
        {
            return ToUriComponent();
        }

        public string ToUriComponent()
        {
            return HasValue ? "?" + _value.Replace("#", "%23") : string.Empty;
        }

        public static QueryString FromUriComponent(string uriComponent)
        {
            if (string.IsNullOrEmpty(uriComponent)) return Empty;
            return new QueryString(uriComponent[0] == '?' ? uriComponent.Substring(1) : uriComponent);
        }

        public static QueryString FromUriComponent(Uri uri)
        {
            return new QueryString(uri.GetComponents(UriComponents.Query, UriFormat.UriEscaped));
        }

        public bool Equals(QueryString other)
        {
            return string.Equals(_value, other._value);
        }

        public override bool Equals(object obj)
        {
            return obj is QueryString && Equals((QueryString)obj);
        }

        public override int GetHashCode()
        {
            return _value != null ? _value.GetHashCode() : 0;
        }

        public static bool operator ==(QueryString left, QueryString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(QueryString left, QueryString right)
        {
            return !left.Equals(right);
        }
    }

    public struct HostString : IEquatable<HostString>
    {
        private readonly string _value;

        public HostString(string value)
        {
            _value = value;
        }

        public string Value { get { return _value; } }

        public override string ToString()
        {
            return ToUriComponent();
        }

        public string ToUriComponent()
        {
            return _value ?? string.Empty;
        }

        public static HostString FromUriComponent(string uriComponent)
        {
            return new HostString(uriComponent);
        }

        public bool Equals(HostString other)
        {
            return string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is HostString && Equals((HostString)obj);
        }

        public override int GetHashCode()
        {
            return _value != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(_value) : 0;
        }

        public static bool operator ==(HostString left, HostString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HostString left, HostString right)
        {
            return !left.Equals(right);
        }
    }
}

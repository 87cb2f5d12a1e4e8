/*
 * Turns a fault detail back into an exception: the detail's type name selects a registered
 * exception type, and an instance is built with the detail's message. Types are stored by full
 * name. Null, empty or unregistered names fall back to the default type. Setting the default and
 * registering a type both check that it derives from Exception and has a public constructor taking
 * one string, which CreateException needs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;


namespace QuasaRo.Common.Lib.Wcf
{
    public class WebFaultDetailHelper
    {
        public Type DefaultExceptionType
        {
            get => _defaultExceptionType;
            set
            {
                ValidateException(value);
                _defaultExceptionType = value;
            }
        }

        private readonly Dictionary<string, Type> _exceptionDictionary = new Dictionary<string, Type>();

        private Type _defaultExceptionType;

        public WebFaultDetailHelper(Type defaultExceptionType)
        {
            DefaultExceptionType = defaultExceptionType;
        }

        public void RegisterException(Type exceptionType)
        {
            ValidateException(exceptionType);
            // Dictionary.Add throws if the same full name is registered twice.
            _exceptionDictionary.Add(exceptionType.FullName, exceptionType);
        }

        private static void ValidateException(Type exceptionType)
        {
            if (typeof(Exception).IsAssignableFrom(exceptionType) == false)
            {
                throw new ArgumentException("Can only supply Exception types", nameof(exceptionType));
            }

            if (exceptionType.GetConstructor(new Type[] { typeof(string) }) == null)
            {
                throw new ArgumentException("Supplied exception must have a constructor taking a string as argument");
            }
        }

        public Exception CreateException(WebFaultDetail detail)
        {
            if (detail == null)
            {
                throw new ArgumentNullException(nameof(detail));
            }

            // The message is passed as the single argument to the string constructor checked
            // during validation.
            return (Exception)Activator.CreateInstance(GetExceptionType(detail.Type), detail.Message);
        }

        private Type GetExceptionType(string name)
        {
            // Lookup is case-sensitive on the full name, so "System.TimeoutException" matches only
            // if registered with exactly that spelling.
            if (!string.IsNullOrEmpty(name) && _exceptionDictionary.ContainsKey(name))
            {
                return _exceptionDictionary[name];
            }

            return DefaultExceptionType;
        }
    }
}

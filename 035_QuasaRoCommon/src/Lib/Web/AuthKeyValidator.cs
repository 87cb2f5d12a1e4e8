/*
 * Finds an auth key at construction and checks caller-supplied keys against it. The constructor
 * tries each reader in order, defaulting to one config-file reader, and keeps the first that
 * returns a non-empty key. If none does, a newly generated 32-character hex value is stored
 * instead. Validate compares the supplied key with the stored one. On a mismatch it rereads from
 * the chosen reader if that reader reports CanChange, compares again, and throws if the keys still
 * differ. Reader exceptions are logged at debug level and swallowed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.Common.Lib.Web
{
	public class AuthKeyValidator : IAuthKeyValidator
	{
		private readonly IAuthKeyReader _authKeyReader;
		private string _authKey;
		protected ILogger<AuthKeyValidator> Logger { get; }

		public AuthKeyValidator(IEnumerable<IAuthKeyReader> readers = null, ILogger<AuthKeyValidator> logger = null)
		{
			Logger = logger;
			readers ??= new List<IAuthKeyReader>
						{
							new ConfigFileAuthKeyReader()
						};

			foreach (var authKeyReader in readers)
			{
				try
				{
					_authKey = authKeyReader.ReadAuthKey();
				}
				catch (Exception e)
				{
					var message = $"Unable to read auth key from key reader of type {authKeyReader.GetType()}";
					Logger?.LogDebug(message, e);
					continue;
				}

				// A null or empty key counts as not configured, so the next reader is tried.
				if (string.IsNullOrEmpty(_authKey))
				{
					continue;
				}

				_authKeyReader = authKeyReader;
				break;
			}

			if (_authKeyReader != null)
			{
				return;
			}

			Logger?.LogDebug("Auth key could not be read from configured sources, using a generated value. To use the identity handler of this site an authentication key needs to be configured.");
			_authKey = Guid.NewGuid().ToString("N");
		}

		public void Validate(string keyToTest)
		{
			if (keyToTest == _authKey)
			{
				return;
			}

			// For the generated key _authKeyReader is null, so nothing is reread; otherwise a key
			// changed at its source is picked up here.
			if (_authKeyReader is { CanChange: true })
			{
				try
				{
					_authKey = _authKeyReader.ReadAuthKey();
				}
				catch (Exception e)
				{
					var keyReaderType = _authKeyReader.GetType();
					var message = $"Unable to read auth key from key reader of type {keyReaderType}";
					Logger?.LogDebug(message, e);
				}
			}

			if (keyToTest == _authKey)
			{
				return;
			}

			throw new Exception($"AuthKey validation using reader '{_authKeyReader?.GetType() ?? typeof(Guid)}' failed. Incorrect AuthKey");
		}
	}

}

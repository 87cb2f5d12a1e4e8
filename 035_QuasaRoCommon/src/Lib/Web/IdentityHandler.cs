/*
 * Serves identity lookups over HTTP. The path segment after the handler's folder picks an
 * operation, the AuthKey header is checked first, a POST body is read as JSON, and the lookup
 * result is written back as JSON. The constructor builds the lookup service and key validator
 * once, and each request in ProcessRequest uses them in order: resolve path, validate key, read
 * body, dispatch, serialize. Any exception along the way, including the argument checks, ends in
 * the outer catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

using QuasaRo.Common.Security;

using Newtonsoft.Json;

namespace QuasaRo.Common.Lib.Web
{
	/// <summary>
	/// Provides access to identity methods.
	/// Arguments are posted as a JSON body.
	/// Examples:
	/// http://fqdn/path/quasaroidentity/GetAllRoles
	/// http://fqdn/path/quasaroidentity/ValidateUser with body {"username":"meh", "password":"secret"}
	/// http://fqdn/path/quasaroidentity/GetUser with body {"username":"meh", "userIsOnline":true}
	/// http://fqdn/path/quasaroidentity/GetRolesForUser with body {"username":"meh"}
	/// http://fqdn/path/quasaroidentity/FindUsersByName with body {"usernameToMatch":"meh", "pageIndex":1, "pageSize":10}
	/// </summary>
	public class IdentityHandler :
		RouteHandlerBase
	{
		public const string PathFolderName = "quasaroidentity";

		private readonly IIdentityLookupService _identityLookup;

		private readonly IAuthKeyValidator _authKeyValidator;

		/// <summary>
		/// The parameterless form mounts the handler under PathFolderName.
		/// </summary>
		public IdentityHandler(IAuthKeyValidator authKeyValidator = null) :
			this(PathFolderName, authKeyValidator) { }

		public IdentityHandler(string path, IAuthKeyValidator authKeyValidator) : base(path)
		{
			_identityLookup = new IdentityLookupService();
			_authKeyValidator = authKeyValidator;

			// A null validator falls back to one that reads the key from the config file, so
			// callers never run without key checking.
			if (authKeyValidator == null) {
				_authKeyValidator = new AuthKeyValidator(new List<IAuthKeyReader> {
					new ConfigFileAuthKeyReader()
				});
			}
		}

		public override void ProcessRequest(HttpContextBase context)
		{
			try {
				var request = context.Request;
				var response = context.Response;
				var path = request.Url.AbsolutePath;
				var localPath = GetLocalPath(path);
				// A null or empty remainder means no operation was named, so the request gets a
				// not-found response before any key check.
				if (String.IsNullOrEmpty(localPath)) {
					SendFileNotFoundResponse(context);
					return;
				}

				// Validate signals rejection only by throwing. Any exception here stops the
				// request before the body is read or an operation runs.
				var authKey = request.Headers["AuthKey"];
				try {
					_authKeyValidator.Validate(authKey);
				}
				catch (Exception exception) {
					Log.Error("Authentication failed", exception);
					SendInternalServerError(exception, context);
					return;
				}
				
				// Non-POST requests leave posted null, so only getallroles can succeed for them;
				// every other case throws ArgumentException.
				dynamic posted = null;
				if (request.HttpMethod == "POST") {
					using (var reader = new StreamReader(request.GetBufferlessInputStream())) {
						// Untyped deserialization yields Json.NET tokens, so each field is a
						// JValue whose Value holds the raw value, and a missing property reads as
						// null through dynamic access.
						posted = JsonConvert.DeserializeObject(reader.ReadToEnd());
					}
				}

				object outData;
				Log.Verbose(localPath.ToLower());
				// Lowercasing makes matching case-insensitive, e.g. GetAllRoles and getallroles
				// reach the same case.
				switch (localPath.ToLower()) {
					case "getallroles":
						outData = _identityLookup.GetAllRoles();
						break;

					case "validateuser":
						if (posted == null) {
							throw new ArgumentException("Argument is missing, syntax: {username,password}");
						}

						if (posted.username == null || posted.username.Value == null) {
							throw new ArgumentException("Missing argument username");
						}

						if (posted.password == null || posted.password.Value == null) {
						    throw new ArgumentException("Missing argument password");
						}

						outData = _identityLookup.ValidateUser(posted.username.Value, posted.password.Value);
						break;

					case "getuser":
						if (posted == null) {
							throw new ArgumentException("Argument is missing, syntax: {username}");
						}

						if (posted.username == null || posted.username.Value == null) {
							throw new ArgumentException("Missing argument username");
						}

						// Unlike username, only the property's presence is checked here, not its
						// Value.
						if (posted.userIsOnline == null) {
							throw new ArgumentException("Missing argument userIsOnline");
						}

						outData = _identityLookup.GetUser(posted.username.Value, posted.userIsOnline.Value);
						break;
					
					case "getrolesforuser":
						if (posted == null) {
							throw new ArgumentException("Argument is missing, syntax: {username}");
						}

                        if (posted.username == null || posted.username.Value == null) {
                            throw new ArgumentException("Missing argument username");
                        }

						outData = _identityLookup.GetRolesForUser(posted.username.Value);
						break;

					case "findusersbyname":
						if (posted == null) {
							throw new ArgumentException("Argument is missing, syntax: {usernameToMatch,pageIndex,pageSize}");
						}

                        if (posted.usernameToMatch == null || posted.usernameToMatch.Value == null) {
                            throw new ArgumentException("Missing argument usernameToMatch");
                        }

                        if (posted.pageIndex == null) {
                            throw new ArgumentException("Missing argument pageIndex");
                        }

                        if (posted.pageSize == null) {
                            throw new ArgumentException("Missing argument pageSize");
                        }

						// Json.NET reads JSON integers as long, so the casts narrow them to int,
						// e.g. {"pageIndex":1,"pageSize":10} passes 1 and 10.
						outData = _identityLookup.FindUsersByName(
							posted.usernameToMatch.Value,
							(int)posted.pageIndex.Value,
							(int)posted.pageSize.Value);
						// The cast assumes FindUsersByName returns a FindUsersByNameResult and
						// serves only the hit-count log.
						Log.Debug("hits: " + ((FindUsersByNameResult)outData).Users.Count);
						break;

					default:
						// Unknown operation names get not-found and no JSON body.
						SendFileNotFoundResponse(context);
						return;
				}

				// Reached only when a case has set outData, which is serialized with Json.NET's
				// default settings.
				response.StatusCode = 200;
				var json = JsonConvert.SerializeObject(outData);
				context.Response.ContentType = "application/json; charset=utf-8";
				context.Response.Write(json);

			}
			catch (Exception exception) {
				// This catches argument errors from the cases as well as lookup and serialization
				// failures, so a missing field is answered through SendInternalServerError like
				// any other failure.
				Log.Error(String.Format("Error processing request '{0}'", context.Request.Url), exception);
				SendInternalServerError(exception, context);
				return;
			}
		}
	}
}

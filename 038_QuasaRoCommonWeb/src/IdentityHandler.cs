/*
 * Serves identity lookups over HTTP. The path after the handler's folder names an operation, and
 * the AuthKey header must pass the validator before anything else happens. For POST, the JSON body
 * becomes dynamic arguments. The matching branch calls the lookup service, and Send writes its
 * result as JSON with status 200. Empty or unknown operation names get a not-found response. Any
 * exception, whether a failed key check, a missing argument or a lookup error, is logged and
 * answered with an internal server error.
 */
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Security;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;

namespace QuasaRo.Common.Web
{
    public class IdentityHandler : RouteHandlerBase
    {
        /// <summary>
        /// Always built in the constructor as an IdentityLookupService, so no other lookup
        /// implementation can be supplied.
        /// </summary>
        private readonly IIdentityLookupService _identityLookup;
        private readonly IAuthKeyValidator _authKeyValidator;
 
        /// <summary>
        /// Without a validator, the handler serves under the "quasaroidentity" folder and builds
        /// its default key readers.
        /// </summary>
        public IdentityHandler(IAuthKeyValidator authKeyValidator = null) : this(PathFolderName, authKeyValidator) {}

        /// <summary>
        /// The path is handed to the base class, which later uses it to strip the folder from
        /// request URLs in GetLocalPath.
        /// </summary>
        public IdentityHandler(string path, IAuthKeyValidator authKeyValidator) : base(path)
        {
            _identityLookup = new IdentityLookupService();
            _authKeyValidator = authKeyValidator;

            // A null validator is replaced with the default, so _authKeyValidator is never null
            // after construction.
            if (authKeyValidator == null)
            {
                // Default validator consults the config file reader only.
                _authKeyValidator = new AuthKeyValidator(new List<IAuthKeyReader> { new ConfigFileAuthKeyReader() });
            }
        }

        public const string PathFolderName = "quasaroidentity";

        public override void ProcessRequest(HttpContextBase context)
        {
            try
            {
                var request = context.Request;
                var response = context.Response;
                
                // AbsolutePath excludes the query string, so query parameters never affect which
                // operation is chosen.
                var requestUri = request.Url.AbsolutePath;
                var localPath = GetLocalPath(requestUri);

                // A request for the folder itself leaves no operation name, so it is answered as
                // not found.
                if (string.IsNullOrEmpty(localPath))
                {
                    SendFileNotFoundResponse(context);
                    return;
                }

                // get auth key from header
                var authKey = request.Headers["AuthKey"];

                // The validator reports rejection by throwing. The handler returns before reading
                // the body, so no operation runs with a bad or missing key.
                try
                {
                    // validate auth key
                    _authKeyValidator.Validate(authKey);
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Authentication failed");
                    SendInternalServerError(ex, context);
                    return;
                }

                // This stays null for non-POST requests, so every operation except getallroles
                // throws its ArgumentException and ends in the outer catch as a server error.
                dynamic dynamicArgs = null;
                
                // POST has uploaded json
                if (request.HttpMethod == "POST")
                {
                    // The bufferless stream is read once to the end, so the body cannot be re-read
                    // later in the request.
                    using (var reader = new StreamReader(request.GetBufferlessInputStream()))
                    {
                        // read and deserialize args
                        dynamicArgs = JsonConvert.DeserializeObject<dynamic> (reader.ReadToEnd());
                    }
                }

                Logger?.LogTrace(localPath.ToLower());
                // Names are matched case-insensitively, so a path ending in "GetAllRoles" selects
                // the getallroles case.
                switch (localPath.ToLower())
                {
                    #region Public

                    #region GetAllRoles

                    case "getallroles":
                        {
                            var result = _identityLookup.GetAllRoles();

                            Send(context, response, result);

                            break;
                        }
                    #endregion
                    #region GetRolesForUser

                    case "getrolesforuser":
                        {
                            // Arguments are JSON tokens: username must exist and its .Value must
                            // be non-null, so both an absent property and "username": null are
                            // rejected.
                            if (dynamicArgs == null) throw new ArgumentException("Argument is missing, syntax: {username}");

                            var username = dynamicArgs.username;
                            if (username == null || username.Value == null) throw new ArgumentException("Missing argument username");

                            var result = _identityLookup.GetRolesForUser(username.Value);

                            Send(context, response, result);
                            
                            break;
                        }

                    #endregion
                    #region FindUsersByName

                    case "findusersbyname":
                        {
                            if (dynamicArgs == null) throw new ArgumentException("Argument is missing, syntax: {usernameToMatch,pageIndex,pageSize}");

                            var usernameToMatch = dynamicArgs.usernameToMatch;
                            if (usernameToMatch == null || usernameToMatch.Value == null) throw new ArgumentException("Missing argument usernameToMatch");

                            // pageIndex and pageSize are only checked for presence and then cast
                            // to int, so {"usernameToMatch":"a","pageIndex":0,"pageSize":20} asks
                            // for the first page of 20.
                            var pageIndex = dynamicArgs.pageIndex;
                            if (pageIndex == null) throw new ArgumentException("Missing argument pageIndex");

                            var pageSize = dynamicArgs.pageSize;
                            if (pageSize == null) throw new ArgumentException("Missing argument pageSize");

                            var result = _identityLookup.FindUsersByName(usernameToMatch.Value, (int)pageIndex.Value, (int)pageSize.Value);
                            // The result is cast to FindUsersByNameResult only to log how many
                            // users were found.
                            Logger?.LogDebug("hits: " + ((FindUsersByNameResult)result).Users.Count);
                            Send(context, response, result);
                                                        
                            break;
                        }
                    #endregion
                    #region GetUser

                    case "getuser":
                        {
                            if (dynamicArgs == null) throw new ArgumentException("Argument is missing, syntax: {username}");

                            var username = dynamicArgs.username;
                            if (username == null || username.Value == null) throw new ArgumentException("Missing argument username");

                            var userIsOnline = dynamicArgs.userIsOnline;
                            // userIsOnline is checked only for presence, and its raw JSON value is
                            // passed on.
                            if (userIsOnline == null) throw new ArgumentException("Missing argument userIsOnline");

                            var result = _identityLookup.GetUser(username.Value, userIsOnline.Value);

                            Send(context, response, result);
                            
                            break;
                        }
                    #endregion

                    #region ValidateUser

                    case "validateuser":
                        {
                            if (dynamicArgs == null) throw new ArgumentException("Argument is missing, syntax: {username,password}");

                            var username = dynamicArgs.username;
                            if (username == null || username.Value == null) throw new ArgumentException("Missing argument username");

                            var password = dynamicArgs.password;
                            if (password == null || password.Value == null) throw new ArgumentException("Missing argument password");

                            // The result of the credential check is serialized and returned
                            // whatever its outcome; a failed check does not change the HTTP
                            // status.
                            var result = _identityLookup.ValidateUser(username.Value, password.Value);

                            Send(context, response, result);

                            break;
                        }

                    #endregion

                    #endregion

                    // Unrecognized operation names are reported as not found rather than as
                    // errors.
                    default:
                        SendFileNotFoundResponse(context);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Argument errors, deserialization failures and lookup errors all end here and
                // reach the client as an internal server error.
                Logger?.LogError(ex, $"Error processing request '{context.Request.Url }'");
                SendInternalServerError(ex, context);
            }
        }

        /// <summary>
        /// The caller passes context.Response as response, so the status, content type and body all
        /// go to the same response object. The status is set before anything is written.
        /// </summary>
        private void Send(HttpContextBase context, HttpResponseBase response, object data)
        {
            // serialize result and write to client
            var jsonData = JsonConvert.SerializeObject(data);
            response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Write(jsonData);
        }
    }
}

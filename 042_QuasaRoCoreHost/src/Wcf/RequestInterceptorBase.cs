using Microsoft.ServiceModel.Web;
using System;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.IdentityModel.Policy;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using IdentityClaim = System.IdentityModel.Claims.Claim;
using ClaimSet = System.IdentityModel.Claims.ClaimSet;
using DefaultClaimSet = System.IdentityModel.Claims.DefaultClaimSet;

namespace QuasaRo.Core.Host.Wcf {
    public abstract class RequestInterceptorBase : RequestInterceptor {

        protected RequestInterceptorBase(bool isSynchronous)
            : base(isSynchronous) {

        }

        protected static bool IsPostAndMatchesEndOfUrl(Message requestMessage, string endOfUrl) {
            var requestMessageProperty = (HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name];
            var toUri = requestMessage.Headers.To;
            // This is a suffix match on the path, so "/upload" also matches "/imageupload". Case
            // is ignored under the current culture.
            return requestMessageProperty.Method == "POST" && toUri.LocalPath.EndsWith(endOfUrl, StringComparison.CurrentCultureIgnoreCase);
        }

        protected static string Truncate(string s, int maxLength = 100) {
            if (maxLength <= 0)
                throw new ArgumentException("Cannot specify a maxLength less or equal to zero", "maxLength");
            if (s == null)
                return "<null>";
            // For example, a 150-character string with the default limit returns its first 100
            // characters.
            if (s.Length > maxLength)
                return s.Substring(0, maxLength);
            return s;
        }

        protected static void InitializeSecurityContext(Message request, IPrincipal principal) {
            var claims = new List<IAuthorizationPolicy> { new PrincipalAuthorizationPolicy(principal) };
            var securityContext = new ServiceSecurityContext(claims.AsReadOnly());
            // Only the context is replaced, so any other data already on an existing security
            // property is kept.
            if (request.Properties.Security != null) {
                request.Properties.Security.ServiceSecurityContext = securityContext;
            } else {
                request.Properties.Security = new SecurityMessageProperty { ServiceSecurityContext = securityContext };
            }
        }

        private class PrincipalAuthorizationPolicy : IAuthorizationPolicy {
            private readonly IPrincipal _user;
            private readonly string _id = Guid.NewGuid().ToString();

            public ClaimSet Issuer {
                get { return ClaimSet.System; }
            }

            public string Id {
                get { return _id; }
            }

            public PrincipalAuthorizationPolicy(IPrincipal user) {
                _user = user;
            }

            public bool Evaluate(EvaluationContext evaluationContext, ref object state) {
                var claims = new List<IdentityClaim>() { IdentityClaim.CreateNameClaim(_user.Identity.Name) };
                evaluationContext.AddClaimSet(this, new DefaultClaimSet(claims));
                // WCF reads these two keys to build the service security context's identities and
                // principal; the key names must stay exactly as written.
                evaluationContext.Properties["Identities"] = new List<IIdentity>(new[] { _user.Identity });
                evaluationContext.Properties["Principal"] = _user;
                // Returning true marks evaluation as complete, so WCF does not call this policy
                // again for the same context.
                return true;
            }
        }
    }
}

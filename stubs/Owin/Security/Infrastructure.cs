// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Security.Infrastructure (authentication middleware/handler base, token providers and contexts).
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.Infrastructure
{
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options)
            : base(next)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            Options = options;
        }

        public TOptions Options { get; set; }

        /// <summary>
        /// Authenticates the request (active mode), lets the handler answer the request itself, else runs the rest
        /// of the pipeline; on the way out the handler applies sign-in, sign-out and challenge to the response.
        /// </summary>
        public override async Task Invoke(IOwinContext context)
        {
            AuthenticationHandler<TOptions> handler = CreateHandler();
            await handler.Initialize(Options, context);
            try
            {
                if (!await handler.InvokeAsync())
                {
                    await Next.Invoke(context);
                }
            }
            finally
            {
                await handler.TeardownAsync();
            }
        }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();
    }

    public abstract class AuthenticationHandler
    {
        private Task<AuthenticationTicket> _authenticate;
        private bool _responseApplied;

        protected IOwinContext Context { get; private set; }
        protected IOwinRequest Request { get { return Context.Request; } }
        protected IOwinResponse Response { get { return Context.Response; } }
        protected PathString RequestPathBase { get; private set; }
        internal AuthenticationOptions BaseOptions { get; private set; }

        protected async Task BaseInitializeAsync(AuthenticationOptions options, IOwinContext context)
        {
            BaseOptions = options;
            Context = context;
            RequestPathBase = Request.PathBase;
            AuthenticationManager.Register(context, this);

            if (BaseOptions.AuthenticationMode == AuthenticationMode.Active)
            {
                AuthenticationTicket ticket = await AuthenticateAsync();
                if (ticket != null && ticket.Identity != null)
                {
                    AddUserIdentity(ticket.Identity);
                }
            }
        }

        internal async Task TeardownAsync()
        {
            try
            {
                await ApplyResponseAsync();
            }
            finally
            {
                AuthenticationManager.Unregister(Context, this);
            }
        }

        /// <summary>Returns true when the handler has answered the request and the rest of the pipeline must not run.</summary>
        public virtual Task<bool> InvokeAsync()
        {
            return Task.FromResult(false);
        }

        /// <summary>Runs AuthenticateCoreAsync once per request.</summary>
        public Task<AuthenticationTicket> AuthenticateAsync()
        {
            return _authenticate ?? (_authenticate = AuthenticateCoreAsync());
        }

        protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();

        private async Task ApplyResponseAsync()
        {
            if (_responseApplied) return;
            _responseApplied = true;
            await ApplyResponseCoreAsync();
        }

        protected virtual async Task ApplyResponseCoreAsync()
        {
            await ApplyResponseGrantAsync();
            await ApplyResponseChallengeAsync();
        }

        protected virtual Task ApplyResponseGrantAsync()
        {
            return Task.FromResult(0);
        }

        protected virtual Task ApplyResponseChallengeAsync()
        {
            return Task.FromResult(0);
        }

        /// <summary>Puts the identity in front of the request's user, keeping its other authenticated identities.</summary>
        protected void AddUserIdentity(IIdentity identity)
        {
            if (identity == null) return;
            var newPrincipal = new ClaimsPrincipal(identity);
            var existing = Request.User as ClaimsPrincipal;
            if (existing != null)
            {
                newPrincipal.AddIdentities(existing.Identities.Where(i => i.IsAuthenticated));
            }
            Request.User = newPrincipal;
        }

        protected AuthenticationResponseChallenge LookupChallenge(string authenticationType, AuthenticationMode authenticationMode)
        {
            AuthenticationResponseChallenge challenge = Context.Authentication.AuthenticationResponseChallenge;
            bool hasTypes = challenge != null && challenge.AuthenticationTypes != null && challenge.AuthenticationTypes.Length != 0;
            if (!hasTypes)
            {
                return authenticationMode == AuthenticationMode.Active ? (challenge ?? new AuthenticationResponseChallenge(null, null)) : null;
            }
            return challenge.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? challenge : null;
        }

        protected AuthenticationResponseGrant LookupSignIn(string authenticationType)
        {
            AuthenticationResponseGrant grant = Context.Authentication.AuthenticationResponseGrant;
            if (grant == null) return null;
            ClaimsIdentity identity = grant.Principal.Identities.FirstOrDefault(i => string.Equals(i.AuthenticationType, authenticationType, StringComparison.Ordinal));
            return identity == null ? null : new AuthenticationResponseGrant(identity, grant.Properties);
        }

        protected AuthenticationResponseRevoke LookupSignOut(string authenticationType, AuthenticationMode authenticationMode)
        {
            AuthenticationResponseRevoke revoke = Context.Authentication.AuthenticationResponseRevoke;
            if (revoke == null) return null;
            if (revoke.AuthenticationTypes == null || revoke.AuthenticationTypes.Length == 0)
            {
                return authenticationMode == AuthenticationMode.Active ? revoke : null;
            }
            return revoke.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? revoke : null;
        }
    }

    public abstract class AuthenticationHandler<TOptions> : AuthenticationHandler where TOptions : AuthenticationOptions
    {
        protected TOptions Options { get; private set; }

        internal Task Initialize(TOptions options, IOwinContext context)
        {
            Options = options;
            return BaseInitializeAsync(options, context);
        }
    }

    public interface IAuthenticationTokenProvider
    {
        void Create(AuthenticationTokenCreateContext context);
        Task CreateAsync(AuthenticationTokenCreateContext context);
        void Receive(AuthenticationTokenReceiveContext context);
        Task ReceiveAsync(AuthenticationTokenReceiveContext context);
    }

    public class AuthenticationTokenProvider : IAuthenticationTokenProvider
    {
        public Action<AuthenticationTokenCreateContext> OnCreate { get; set; }
        public Func<AuthenticationTokenCreateContext, Task> OnCreateAsync { get; set; }
        public Action<AuthenticationTokenReceiveContext> OnReceive { get; set; }
        public Func<AuthenticationTokenReceiveContext, Task> OnReceiveAsync { get; set; }

        public virtual void Create(AuthenticationTokenCreateContext context)
        {
            if (OnCreateAsync != null && OnCreate == null)
                throw new InvalidOperationException("OnCreateAsync is set but the synchronous Create was called.");
            OnCreate?.Invoke(context);
        }

        public virtual async Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            if (OnCreateAsync != null)
                await OnCreateAsync(context);
            else
                Create(context);
        }

        public virtual void Receive(AuthenticationTokenReceiveContext context)
        {
            if (OnReceiveAsync != null && OnReceive == null)
                throw new InvalidOperationException("OnReceiveAsync is set but the synchronous Receive was called.");
            OnReceive?.Invoke(context);
        }

        public virtual async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            if (OnReceiveAsync != null)
                await OnReceiveAsync(context);
            else
                Receive(context);
        }
    }

    public class AuthenticationTokenCreateContext : BaseContext
    {
        private readonly ISecureDataFormat<AuthenticationTicket> _secureDataFormat;

        public AuthenticationTokenCreateContext(IOwinContext context, ISecureDataFormat<AuthenticationTicket> secureDataFormat, AuthenticationTicket ticket)
            : base(context)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            _secureDataFormat = secureDataFormat;
            Ticket = ticket;
        }

        public string Token { get; protected set; }

        public AuthenticationTicket Ticket { get; protected set; }

        public string SerializeTicket()
        {
            return _secureDataFormat.Protect(Ticket);
        }

        public void SetToken(string tokenValue)
        {
            if (tokenValue == null) throw new ArgumentNullException(nameof(tokenValue));
            Token = tokenValue;
        }
    }

    public class AuthenticationTokenReceiveContext : BaseContext
    {
        private readonly ISecureDataFormat<AuthenticationTicket> _secureDataFormat;

        public AuthenticationTokenReceiveContext(IOwinContext context, ISecureDataFormat<AuthenticationTicket> secureDataFormat, string token)
            : base(context)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            _secureDataFormat = secureDataFormat;
            Token = token;
        }

        public string Token { get; protected set; }

        public AuthenticationTicket Ticket { get; protected set; }

        public void DeserializeTicket(string protectedData)
        {
            Ticket = _secureDataFormat.Unprotect(protectedData);
        }

        public void SetTicket(AuthenticationTicket ticket)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            Ticket = ticket;
        }
    }
}

namespace Microsoft.Owin.Security.Provider
{
    public abstract class BaseContext
    {
        protected BaseContext(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; private set; }
        public IOwinRequest Request { get { return OwinContext.Request; } }
        public IOwinResponse Response { get { return OwinContext.Response; } }
    }

    public abstract class BaseContext<TOptions> : BaseContext
    {
        protected BaseContext(IOwinContext context, TOptions options)
            : base(context)
        {
            Options = options;
        }

        public TOptions Options { get; private set; }
    }

    public abstract class EndpointContext<TOptions> : BaseContext<TOptions>
    {
        protected EndpointContext(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public bool IsRequestCompleted { get; private set; }

        public void RequestCompleted()
        {
            IsRequestCompleted = true;
        }
    }

    public abstract class BaseValidatingContext<TOptions> : BaseContext<TOptions>
    {
        protected BaseValidatingContext(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public bool IsValidated { get; private set; }
        public bool HasError { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }
        public string ErrorUri { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public virtual void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error)
        {
            SetError(error, null);
        }

        public void SetError(string error, string errorDescription)
        {
            SetError(error, errorDescription, null);
        }

        public void SetError(string error, string errorDescription, string errorUri)
        {
            Error = error;
            ErrorDescription = errorDescription;
            ErrorUri = errorUri;
            Rejected();
            HasError = true;
        }
    }

    public abstract class BaseValidatingTicketContext<TOptions> : BaseValidatingContext<TOptions>
    {
        protected BaseValidatingTicketContext(IOwinContext context, TOptions options, AuthenticationTicket ticket)
            : base(context, options)
        {
            Ticket = ticket;
        }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }

        public bool Validated(ClaimsIdentity identity)
        {
            AuthenticationProperties properties = Ticket != null ? Ticket.Properties : new AuthenticationProperties();
            return Validated(new AuthenticationTicket(identity, properties));
        }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    using Microsoft.Owin.Security.Provider;

    public enum NotificationResultState
    {
        Continue,
        Skipped,
        HandledResponse
    }

    public class BaseNotification<TOptions> : BaseContext<TOptions>
    {
        protected BaseNotification(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public NotificationResultState State { get; set; }
        public bool HandledResponse { get { return State == NotificationResultState.HandledResponse; } }
        public bool Skipped { get { return State == NotificationResultState.Skipped; } }

        /// <summary>The response has been handled: the middleware does nothing more with it.</summary>
        public void HandleResponse()
        {
            State = NotificationResultState.HandledResponse;
        }

        public void SkipToNextMiddleware()
        {
            State = NotificationResultState.Skipped;
        }
    }

    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public RedirectToIdentityProviderNotification(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public TMessage ProtocolMessage { get; set; }
    }

    public class MessageReceivedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public MessageReceivedNotification(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public TMessage ProtocolMessage { get; set; }
    }

    public class SecurityTokenReceivedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public SecurityTokenReceivedNotification(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public TMessage ProtocolMessage { get; set; }
    }

    public class SecurityTokenValidatedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public SecurityTokenValidatedNotification(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public AuthenticationTicket AuthenticationTicket { get; set; }
        public TMessage ProtocolMessage { get; set; }
    }

    public class AuthenticationFailedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public AuthenticationFailedNotification(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public Exception Exception { get; set; }
        public TMessage ProtocolMessage { get; set; }
    }
}

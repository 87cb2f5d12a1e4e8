// Stand-in for the Microsoft.Graph 1-4 request-builder API (GraphServiceClient, Groups/Users/
// Applications collection requests with $filter, MemberOf, pages with NextPageRequest), which no
// registry serves. It does not go over HTTP: requests are answered from the directory data held in
// GraphServiceClient.Directory, which a test sets, or else is read once from the JSON file the connection string
// "GraphDirectory" names (a path, relative to the application's folder or absolute; none, an empty directory):
// {"Users": [{"Id", "DisplayName", "UserPrincipalName", "Mail"}], "Groups": [{"Id", "DisplayName", "Description",
// "Mail"}], "Applications": [{"AppId", "DisplayName", "AppRoles": [{"Id", "DisplayName", "Value", "IsEnabled"}]}]}.
// $filter supports the forms the callers send: "Prop eq 'value'" and "startsWith(Prop,'value')",
// case-insensitive, with '' for a quote. Pages hold at most Directory.PageSize items. Only the members callers use.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return AuthenticateRequestAsyncDelegate?.Invoke(request) ?? Task.CompletedTask;
        }
    }

    public class DirectoryObject
    {
        public string Id { get; set; }
        public string ODataType { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Mail { get; set; }
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public string Mail { get; set; }
    }

    public class AppRole
    {
        public Guid? Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public bool? IsEnabled { get; set; }
    }

    public class Application : DirectoryObject
    {
        public string AppId { get; set; }
        public string DisplayName { get; set; }
        public IEnumerable<AppRole> AppRoles { get; set; }
    }

    /// <summary>The data the stand-in answers from.</summary>
    public class GraphDirectory
    {
        public int PageSize { get; set; } = 100;
        public List<User> Users { get; } = new List<User>();
        public List<Group> Groups { get; } = new List<Group>();
        public List<Application> Applications { get; } = new List<Application>();
        /// <summary>User id to the directory objects (groups, roles) the user is a member of.</summary>
        public Dictionary<string, List<DirectoryObject>> MemberOf { get; } = new Dictionary<string, List<DirectoryObject>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The directory of a JSON file (a path relative to the application's folder or absolute); empty without one.</summary>
        public static GraphDirectory Read(string file)
        {
            var directory = new GraphDirectory();
            if (string.IsNullOrEmpty(file)) return directory;
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            if (File.Exists(path)) JsonConvert.PopulateObject(File.ReadAllText(path), directory);
            return directory;
        }
    }

    public class GraphServiceClient
    {
        private static GraphDirectory _directory;

        public static GraphDirectory Directory
        {
            get { return _directory ?? (_directory = GraphDirectory.Read(ConfigurationManager.ConnectionStrings["GraphDirectory"]?.ConnectionString)); }
            set { _directory = value; }
        }

        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
        }

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider) : this(authenticationProvider)
        {
            BaseUrl = baseUrl;
        }

        public string BaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";
        public IAuthenticationProvider AuthenticationProvider { get; set; }

        public ICollectionRequestBuilder<IGraphServiceGroupsCollectionPage> Groups => new CollectionRequestBuilder<Group, IGraphServiceGroupsCollectionPage>(() => Directory.Groups, (items, next) => new GraphServiceGroupsCollectionPage(items, next));
        public IGraphServiceUsersCollectionRequestBuilder Users => new UsersRequestBuilder();
        public ICollectionRequestBuilder<IGraphServiceApplicationsCollectionPage> Applications => new CollectionRequestBuilder<Application, IGraphServiceApplicationsCollectionPage>(() => Directory.Applications, (items, next) => new GraphServiceApplicationsCollectionPage(items, next));

        private class UsersRequestBuilder : CollectionRequestBuilder<User, IGraphServiceUsersCollectionPage>, IGraphServiceUsersCollectionRequestBuilder
        {
            public UsersRequestBuilder() : base(() => Directory.Users, (items, next) => new GraphServiceUsersCollectionPage(items, next))
            {
            }

            public IUserRequestBuilder this[string id] => new UserRequestBuilder(id);
        }

        private class UserRequestBuilder : IUserRequestBuilder
        {
            private readonly string _id;

            public UserRequestBuilder(string id)
            {
                _id = id;
            }

            public ICollectionRequestBuilder<IUserMemberOfCollectionWithReferencesPage> MemberOf =>
                new CollectionRequestBuilder<DirectoryObject, IUserMemberOfCollectionWithReferencesPage>(
                    () => Directory.MemberOf.TryGetValue(_id, out var list) ? list : new List<DirectoryObject>(),
                    (items, next) => new UserMemberOfCollectionWithReferencesPage(items, next));
        }
    }

    public interface ICollectionRequest<TPage>
    {
        ICollectionRequest<TPage> Filter(string value);
        Task<TPage> GetAsync();
    }

    public interface ICollectionRequestBuilder<TPage>
    {
        ICollectionRequest<TPage> Request();
    }

    public interface IGraphServiceUsersCollectionRequestBuilder : ICollectionRequestBuilder<IGraphServiceUsersCollectionPage>
    {
        IUserRequestBuilder this[string id] { get; }
    }
    public interface IUserRequestBuilder
    {
        ICollectionRequestBuilder<IUserMemberOfCollectionWithReferencesPage> MemberOf { get; }
    }

    public interface ICollectionPage<T> : IList<T>
    {
    }

    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group>
    {
        ICollectionRequest<IGraphServiceGroupsCollectionPage> NextPageRequest { get; }
    }

    public interface IGraphServiceUsersCollectionPage : ICollectionPage<User>
    {
        ICollectionRequest<IGraphServiceUsersCollectionPage> NextPageRequest { get; }
    }

    public interface IGraphServiceApplicationsCollectionPage : ICollectionPage<Application>
    {
        ICollectionRequest<IGraphServiceApplicationsCollectionPage> NextPageRequest { get; }
    }

    public interface IUserMemberOfCollectionWithReferencesPage : ICollectionPage<DirectoryObject>
    {
        ICollectionRequest<IUserMemberOfCollectionWithReferencesPage> NextPageRequest { get; }
    }

    public class CollectionPage<T> : List<T>, ICollectionPage<T>
    {
        public CollectionPage(IEnumerable<T> items) : base(items)
        {
        }
    }

    internal class GraphServiceGroupsCollectionPage : CollectionPage<Group>, IGraphServiceGroupsCollectionPage
    {
        public GraphServiceGroupsCollectionPage(IEnumerable<Group> items, ICollectionRequest<IGraphServiceGroupsCollectionPage> next) : base(items) { NextPageRequest = next; }
        public ICollectionRequest<IGraphServiceGroupsCollectionPage> NextPageRequest { get; }
    }

    internal class GraphServiceUsersCollectionPage : CollectionPage<User>, IGraphServiceUsersCollectionPage
    {
        public GraphServiceUsersCollectionPage(IEnumerable<User> items, ICollectionRequest<IGraphServiceUsersCollectionPage> next) : base(items) { NextPageRequest = next; }
        public ICollectionRequest<IGraphServiceUsersCollectionPage> NextPageRequest { get; }
    }

    internal class GraphServiceApplicationsCollectionPage : CollectionPage<Application>, IGraphServiceApplicationsCollectionPage
    {
        public GraphServiceApplicationsCollectionPage(IEnumerable<Application> items, ICollectionRequest<IGraphServiceApplicationsCollectionPage> next) : base(items) { NextPageRequest = next; }
        public ICollectionRequest<IGraphServiceApplicationsCollectionPage> NextPageRequest { get; }
    }

    internal class UserMemberOfCollectionWithReferencesPage : CollectionPage<DirectoryObject>, IUserMemberOfCollectionWithReferencesPage
    {
        public UserMemberOfCollectionWithReferencesPage(IEnumerable<DirectoryObject> items, ICollectionRequest<IUserMemberOfCollectionWithReferencesPage> next) : base(items) { NextPageRequest = next; }
        public ICollectionRequest<IUserMemberOfCollectionWithReferencesPage> NextPageRequest { get; }
    }

    internal class CollectionRequestBuilder<T, TPage> : ICollectionRequestBuilder<TPage>
    {
        private readonly Func<IEnumerable<T>> _source;
        private readonly Func<IEnumerable<T>, ICollectionRequest<TPage>, TPage> _pageFactory;

        public CollectionRequestBuilder(Func<IEnumerable<T>> source, Func<IEnumerable<T>, ICollectionRequest<TPage>, TPage> pageFactory)
        {
            _source = source;
            _pageFactory = pageFactory;
        }

        public ICollectionRequest<TPage> Request() => new CollectionRequest(this, null, 0);


        private class CollectionRequest : ICollectionRequest<TPage>
        {
            private static readonly Regex EqFilter = new Regex(@"^\s*(\w+)\s+eq\s+'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);
            private static readonly Regex StartsWithFilter = new Regex(@"^\s*startsWith\(\s*(\w+)\s*,\s*'((?:[^']|'')*)'\s*\)\s*$", RegexOptions.IgnoreCase);
            private readonly CollectionRequestBuilder<T, TPage> _builder;
            private string _filter;
            private readonly int _skip;

            public CollectionRequest(CollectionRequestBuilder<T, TPage> builder, string filter, int skip)
            {
                _builder = builder;
                _filter = filter;
                _skip = skip;
            }

            public ICollectionRequest<TPage> Filter(string value)
            {
                _filter = value;
                return this;
            }

            public Task<TPage> GetAsync()
            {
                var matching = _builder._source().Where(Matches).ToList();
                var pageSize = GraphServiceClient.Directory.PageSize;
                var items = matching.Skip(_skip).Take(pageSize).ToList();
                var next = _skip + pageSize < matching.Count ? new CollectionRequest(_builder, _filter, _skip + pageSize) : null;
                return Task.FromResult(_builder._pageFactory(items, next));
            }

            private bool Matches(T item)
            {
                if (string.IsNullOrWhiteSpace(_filter))
                {
                    return true;
                }
                var eq = EqFilter.Match(_filter);
                var startsWith = StartsWithFilter.Match(_filter);
                var match = eq.Success ? eq : startsWith.Success ? startsWith : null;
                if (match == null)
                {
                    throw new NotSupportedException("Filter not supported by the stand-in: " + _filter);
                }
                var property = item.GetType().GetProperty(match.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                var actual = property?.GetValue(item) as string;
                var expected = match.Groups[2].Value.Replace("''", "'");
                if (actual == null)
                {
                    return false;
                }
                return eq.Success
                    ? string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                    : actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

/*
 * Presents several configured membership stores as one provider. Calls about a single named user
 * first set the user name in the shared context; its helper finds the first store that knows that
 * user, or falls back to the first store, and the call goes there. New users always go to the
 * first store, and password settings are read from it. Searches across stores are paged as if all
 * stores' results were joined in configured order, with names that differ only in case treated as
 * duplicates. Initialize must run before anything reads Providers, since the store list is built
 * lazily from the names it stores.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Web.Security;

namespace QuasaRo.Web.Security
{
    public class MultipleMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// Store names from the "providers" attribute, in configured order; that order sets both
        /// the default store and the search order.
        /// </summary>
        private IList<string> _providerNames;

        readonly CurrentProviderContextHelper _current;

        /// <summary>
        /// Built on first read from _providerNames, so Initialize must already have run; the list
        /// is fixed afterwards.
        /// </summary>
        readonly Lazy<IList<MembershipProvider>> _providersLazy;

        internal CurrentProviderContextHelper Current
        {
            get { return _current; }
        }

        public IList<MembershipProvider> Providers
        {
            get { return _providersLazy.Value; }
        }

        public MembershipProvider DefaultProvider
        {
            // The first configured store, used by CreateUser, the password-policy properties and
            // the helper's fallback. Initialize requires at least one name, so index 0 exists.
            get { return Providers[0]; }
        }

        public MultipleMembershipProvider()
        {

            _current = new CurrentProviderContextHelper(this);

            // Each name is resolved in Membership.Providers; an unknown name throws
            // ConfigurationErrorsException on the first read of Providers rather than during
            // Initialize.
            _providersLazy = new Lazy<IList<MembershipProvider>>(() =>
               {
                   IList<MembershipProvider> providers = new List<MembershipProvider>();
                   foreach (var key in _providerNames)
                   {
                       var provider = Membership.Providers[key];
                       if (provider == null)
                           throw new ConfigurationErrorsException("No provider named " + key );
                       providers.Add(provider);
                   }
                   return new ReadOnlyCollection<MembershipProvider>(providers);
               }
                );

        }

        /// <summary>
        /// Asks each store in order with isOnline false and returns the first match, so when two
        /// stores hold the same name the earlier one wins. A null or empty name returns null
        /// without querying.
        /// </summary>
        public MembershipUser FindMembershipUser(string username)
        {
            if (String.IsNullOrEmpty(username) == false)
            {
                foreach (MembershipProvider provider in Providers)
                {
                    MembershipUser currentMembershipUser = provider.GetUser(username, false /* isOnline */);

                    if (currentMembershipUser != null)
                    {
                        return currentMembershipUser;
                    }
                }
            }

            return null;
        }

        public override string ApplicationName
        {
            // Reads and writes the application name of the store resolved for the current context
            // user, or of the first store when no user is resolved.
            get { return _current.Provider.ApplicationName; }
            set { _current.Provider.ApplicationName = value; }
        }

        public override bool EnablePasswordReset
        {
            get { return DefaultProvider.EnablePasswordReset; }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return DefaultProvider.EnablePasswordRetrieval; }
        }

        public override int MaxInvalidPasswordAttempts
        {
            get { return DefaultProvider.MaxInvalidPasswordAttempts; }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return DefaultProvider.MinRequiredNonAlphanumericCharacters; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return DefaultProvider.MinRequiredPasswordLength; }
        }

        public override int PasswordAttemptWindow
        {
            get { return DefaultProvider.PasswordAttemptWindow; }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return DefaultProvider.PasswordFormat; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return DefaultProvider.PasswordStrengthRegularExpression; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return DefaultProvider.RequiresQuestionAndAnswer; }
        }

        public override bool RequiresUniqueEmail
        {
            get { return DefaultProvider.RequiresUniqueEmail; }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                name = "MultipleMembershipProvider";
            }

            if ( string.IsNullOrEmpty(config[ "description" ]) )
            {
                config.Remove("description");
                config.Add("description", "Multiple Membership provider");
            }

            base.Initialize( name, config );

            // Consumes the comma-separated "providers" list after base.Initialize; a missing or
            // empty list throws ConfigurationErrorsException.
            _providerNames = config.ConsumeRequiredCsvValue("providers");
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            // Setting the user name first lets _current.Provider pick the store that holds this
            // user; if no store has the user, the call goes to the first store. The other
            // single-user methods below follow the same pattern.
            _current.Username = username;
            return _current.Provider.ChangePassword(username, oldPassword, newPassword);
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            _current.Username = username;
            return _current.Provider.ChangePasswordQuestionAndAnswer(username, password, newPasswordQuestion, newPasswordAnswer);
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            // A successful creation caches the new user in the context, so later calls for it in
            // the same context go to the store named by its ProviderName without another search.
            var membershipUser = DefaultProvider.CreateUser(username, password, email, passwordQuestion, passwordAnswer, isApproved, providerUserKey, out status);
            if (membershipUser != null && status == MembershipCreateStatus.Success)
            {
                _current.MembershipUser = membershipUser;
            }

            return membershipUser;
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            _current.Username = username;
            return _current.Provider.DeleteUser(username, deleteAllRelatedData);
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            // Each search passes a lambda matching PageRetrieverDelegate, so
            // AggregateProviderResults can page through every store with the same logic.
            return AggregateProviderResults(pageIndex, pageSize, out totalRecords,
                                            ( MembershipProvider provider,
                                            int providerPageIndex,
                                            int providerPageSize,
                                            out int providerMatchingRecords,
                                            out MembershipUserCollection providerResults ) =>
                    providerResults = provider.FindUsersByEmail(emailToMatch, providerPageIndex, providerPageSize, out providerMatchingRecords));
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return AggregateProviderResults(pageIndex, pageSize, out totalRecords,
                                            ( MembershipProvider provider,
                                            int providerPageIndex,
                                            int providerPageSize,
                                            out int providerMatchingRecords,
                                            out MembershipUserCollection providerResults ) =>
                    providerResults = provider.FindUsersByName(usernameToMatch, providerPageIndex, providerPageSize, out providerMatchingRecords));
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            return AggregateProviderResults( pageIndex, pageSize, out totalRecords,
                                             ( MembershipProvider provider,
                                               int providerPageIndex,
                                               int providerPageSize,
                                               out int providerMatchingRecords,
                                               out MembershipUserCollection providerResults ) =>
                                                    providerResults = provider.GetAllUsers( providerPageIndex, providerPageSize, out providerMatchingRecords ) );
        }

        public override int GetNumberOfUsersOnline()
        {
            var onlineUsersCount = 0;
            foreach (MembershipProvider provider in Providers)
            {
                // Counts from all stores are summed without any deduplication.
                onlineUsersCount += provider.GetNumberOfUsersOnline();
            }
            return onlineUsersCount;
        }

        public override string GetPassword(string username, string answer)
        {
            _current.Username = username;
            return _current.Provider.GetPassword(username, answer);
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            // The lookup result is cached per user name, so repeated calls for the same name in
            // one context don't search again.
            _current.Username = username;
            var membershipUser = _current.MembershipUser;
            if (userIsOnline && membershipUser != null)
            {
                // The cached lookup used isOnline false, so the owning store is asked again with
                // true when the caller wants the user marked online.
                return _current.Provider.GetUser(username, true);
            }
            return membershipUser;
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            // Stores are tried in configured order and the first match wins.
            foreach (MembershipProvider provider in Providers)
            {
                MembershipUser user = provider.GetUser(providerUserKey, userIsOnline);
                if (user != null)
                {
                    // Order matters here: setting MembershipUser clears the cached provider, so
                    // the provider is set afterwards to keep the store that actually answered.
                    _current.MembershipUser = user;
                    _current.Provider = provider;
                    return user;
                }
            }

            return null;
        }

        public override string GetUserNameByEmail(string email)
        {
            foreach (MembershipProvider provider in Providers)
            {
                string username = provider.GetUserNameByEmail(email);
                if (username != null)
                {
                    // Stores are asked in order, so the first store with this email wins; setting
                    // the name routes later calls for this user through the context.
                    _current.Username = username;
                    return username;
                }
            }
            return null;
        }

        public override string ResetPassword(string username, string answer)
        {
            _current.Username = username;
            return _current.Provider.ResetPassword(username, answer);
        }

        public override bool UnlockUser(string userName)
        {
            _current.Username = userName;
            return _current.Provider.UnlockUser(userName);
        }

        public override void UpdateUser(MembershipUser user)
        {
            // Caching the user first makes _current.Provider resolve from the user's ProviderName,
            // so the update goes to the store that produced the user object and no name search is
            // needed.
            _current.MembershipUser = user;
            _current.Provider.UpdateUser(user);
        }

        public override bool ValidateUser(string username, string password)
        {
            _current.Username = username;
            return _current.Provider.ValidateUser(username, password);
        }

        /// <summary>
        /// Common shape for the three paged searches: one page of results and the store's total
        /// matching count, both returned through out parameters.
        /// </summary>
        private delegate void PageRetrieverDelegate(
            MembershipProvider provider,
            int pageIndex,
            int pageSize,
            out int matchingRecords,
            out MembershipUserCollection pageResults );

        /// <summary>
        /// Maps a zero-based position in the joined results of all stores to a store and a position
        /// inside it. With counts [3, 5] and itemNr 4, store 0 covers positions 0..2, so the result
        /// is store 1, index 1. An itemNr at or beyond the total (8 here) returns false.
        /// </summary>
        private bool RecordNumberToProviderAndIndex(int itemNr, List<int> providerRecords, out int provider, out int index)
        {
            var recordSum = 0;
            index = 0;
            provider = 0;
            while (provider < providerRecords.Count)
            {
                if (recordSum + providerRecords[provider] > itemNr)
                {
                    index = itemNr - recordSum;
                    return true;
                }
                recordSum += providerRecords[ provider ];
                provider++;
            }

            return false;
        }

        /// <summary>
        /// totalRecords is the sum of each store's count, including names that appear in more than
        /// one store. The returned page skips such duplicates, so pages can hold fewer users than
        /// the totals suggest.
        /// </summary>
        private MembershipUserCollection AggregateProviderResults(
            int pageIndex,
            int pageSize,
            out int totalRecords,
            PageRetrieverDelegate pageRetriever )
        {
            totalRecords = 0;
            var numberOfRecordsInAllProviders = new List<int>();

            // Find out how many records are in each provider
            foreach (MembershipProvider provider in Providers)
            {
                int noOfRecords;
                MembershipUserCollection recordInformation;
                // This one-record request is made only to get each store's total count.
                pageRetriever( provider, 0, 1, out noOfRecords, out recordInformation );
                numberOfRecordsInAllProviders.Add( noOfRecords );
                totalRecords += noOfRecords;
            }
            // Find provider and index for request
            int providerNr;
            int index;
            // A start position past the last record yields an empty collection, but totalRecords
            // is still set.
            if (RecordNumberToProviderAndIndex(pageIndex*pageSize, numberOfRecordsInAllProviders, out providerNr, out index) == false)
            {
                return new MembershipUserCollection();
            }

            var usersFound = new MembershipUserCollection();
            HashSet<string> usersFoundNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Begin to iterate over the pages
            var currentProvider = providerNr;
            // The start position inside the store is split into that store's page number and an
            // offset into that page. For pageIndex 1, pageSize 2 and counts [3, 5], the start is
            // position 2: store 0, page 1, offset 0. A start index of 3 would give page 1 and
            // offset 1, skipping the first record of that page.
            var currentPage = index/pageSize;
            var currentOffset = index%pageSize; // To avoid start in the beginning of a provider every time

            do
            {
                int recordsInPage;
                MembershipUserCollection records;
                pageRetriever( Providers[currentProvider], currentPage, pageSize, out recordsInPage, out records );
                MembershipUser[] recordCollection = new MembershipUser[records.Count];

                records.CopyTo( recordCollection, 0 );
                for (int i = currentOffset; i < recordCollection.Length; i++)
                {
                    // Check if this record already is in the collection of users to avoid duplicates
                    if (usersFoundNames.Contains( recordCollection[ i ].UserName ) == false)
                    {
                        usersFound.Add(recordCollection[i]);
                        usersFoundNames.Add( recordCollection[ i ].UserName );
                    }

                    // Check if we have enough records, return directly if we do
                    if (usersFoundNames.Count == pageSize)
                    {
                        return usersFound;
                    }
                }   

                // Compares the store's total count with the records consumed through this page. If
                // more remain, its next page is read; otherwise reading moves to the next store
                // from page 0. In the example, store 0 page 1 returns one record, 3 is not greater
                // than 2 + 1, so store 1 page 0 supplies the second user.
                if ( recordsInPage > ( currentPage * pageSize + recordCollection.Length) )
                {
                    currentPage++;
                    currentOffset = 0;
                } 
                else
                {
                    currentProvider++;
                    currentPage = 0;
                    currentOffset = 0;
                }

            } while ( currentProvider != Providers.Count );

            // Reaching the end of the last store returns whatever was collected, which may be
            // fewer than pageSize.
            return usersFound;
        }
    }
}

/*
 * Reads and writes named application settings stored as key/value rows in a SQL Server
 * ApplicationSettings table, with typed properties for the settings the core relies on. Each read
 * opens its own connection, confirms the table exists and runs a per-type scalar query, falling
 * back to a caller-supplied default on any failure. Writes upsert or delete a row inside a T-SQL
 * transaction. Most properties memoise the value in a nullable field that the setter resets,
 * SearchIndexStatus lives in an in-process cache, and Clear drops all of these so later reads go
 * back to the database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Caching;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;
using Newtonsoft.Json;

namespace QuasaRo.Core.DataAccess
{
    /// <summary>
    /// Each instance keeps its own memoised values, but the table-exists flag and the logger are
    /// static and shared by every instance.
    /// </summary>
    public class DbApplicationSettingsHelper : IDbApplicationSettingsHelper
    {
        #region Fields

        /// <summary>
        /// Shared logger; reads log failures at Warn level and the constructor logs a missing
        /// configuration at Debug level.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(DbApplicationSettingsHelper));

        /// <summary>
        /// Stays null when the constructor cannot resolve configuration; reads then return defaults
        /// and writes throw.
        /// </summary>
        private readonly string _connectionString;

        private const string SetupCompletedKey = "SetupCompleted";
        private const string DatabaseSchemaVersionKey = "DatabaseSchemaVersion";
        private const string VaultGalleryPageFeatureEnabledKey = "VaultGalleryPageFeatureEnabled";
        private const string ForceCleanUpJobKey = "ForceCleanUpJob";
        private const string SearchIndexStatusKey = "SearchIndexStatus";
        private const string ConvertIndexFormatJobAddedKey = "ConvertIndexFormatJobAdded";
        private const string AreaOfInterestJobAddedKey = "AreaOfInterestJobAdded";
        private const string VaultSynchronizationJobAddedKey = "VaultSynchronizationJobAdded";
        private const string EnableRegisterUserKey = "EnableRegisterUser";
        private const string RecaptchaClientKey = "RecaptchaClientKey";
        private const string RecaptchaSecretKey = "RecaptchaSecretKey";
        private const string ImageAnalyzerMinConfidenceKey = "ImageAnalyzerMinConfidence";
        private const string ImageAnalyzerLanguageKey = "ImageAnalyzerLanguage";
        private const string SecurityManagerFactoryConfigurationKey = "SecurityManagerFactoryConfiguration";
        private const string InstanceSettingsKey = "InstanceSettings";
        private const string ConsentAgreementSettingsKey = "ConsentAgreementSettings";

        /// <summary>
        /// Nullable backing fields act as a per-instance cache: null means "not read yet", so the
        /// first getter call queries the database and stores the result.
        /// </summary>
        private bool? _setupCompleted;
        private int? _databaseSchemaVersion;
        private bool? _forceCleanUpJob;
        private bool? _vaultGalleryPageFeatureEnabled;
        private bool? _convertIndexFormatJobAdded;
        private int? _areaOfInterestJobAdded;
        private bool? _vaultSynchronizationJobAdded;
        private bool? _enableRegisterUser;
        private string _recaptchaClientString;
        private string _recaptchaSecretString;
        private int? _imageAnalyzerMinConfidence;
        private string _imageAnalyzerLanguage;
        private InstanceSettings _instanceSettings;
        /// <summary>
        /// Set once the table has been seen and never reset, so only the first successful check per
        /// process costs a query; a missing table is not remembered and is checked again on every
        /// call.
        /// </summary>
        private static bool _settingsTableExists;
        /// <summary>
        /// Holds SearchIndexStatus in process memory with no expiration; Clear empties it.
        /// </summary>
        private readonly CoreCacheHelper _cache = new CoreCacheHelper(typeof(DbApplicationSettingsHelper), CacheType.InProcess, true);
        #endregion
        #region Methods

        /// <summary>
        /// Internal, so instances come from within this assembly; configuration errors are
        /// swallowed so the helper can exist before a database is set up.
        /// </summary>
        internal DbApplicationSettingsHelper()
        {
            try
            {
                var configuration = IVObjectFactory.GetInstance<IConfiguration>();
                _connectionString = configuration.ConnectionString;
            }
            catch (Exception ex)
            {
                Log.Debug("Cannot get database connection, probably not configured", ex);
            }
        }

        /// <summary>
        /// A row whose Value cannot convert to int makes SQL Server raise an error, which GetValue
        /// catches and logs before returning defaultValue; a missing row yields null from
        /// ExecuteScalar and also ends in defaultValue.
        /// </summary>
        public int GetIntValue(string key, int defaultValue = 0)
        {
            return GetValue(key, defaultValue, sqlCommand =>
            {
                sqlCommand.CommandText = "SELECT CONVERT(int,Value) FROM ApplicationSettings WHERE [Key]=@key";
                var res = sqlCommand.ExecuteScalar();
                if (res is int intRes)
                {
                    return intRes;
                }
                return defaultValue;
            });
        }

        /// <summary>
        /// Pairs with SetValue(string, bool), which stores "1" or "0" so that CONVERT(bit, ...)
        /// reads the flag back as true or false.
        /// </summary>
        internal bool GetBoolValue(string key, bool defaultValue = false)
        {
            return GetValue(key, defaultValue, sqlCommand =>
            {
                sqlCommand.CommandText = "SELECT CONVERT(bit,Value) FROM ApplicationSettings WHERE [Key]=@key";
                var res = sqlCommand.ExecuteScalar();
                if (res is bool boolRes)
                {
                    return boolRes;
                }
                return defaultValue;
            });
        }

        /// <summary>
        /// No conversion is done, so any text stored under the key is returned; a missing row gives
        /// null, which GetValue replaces with defaultValue.
        /// </summary>
        public string GetStringValue(string key, string defaultValue = null)
        {
            return GetValue(key, defaultValue, sqlCommand =>
            {
                sqlCommand.CommandText = "SELECT Value FROM ApplicationSettings WHERE [Key]=@key";
                return (string)sqlCommand.ExecuteScalar();
            });
        }

        /// <summary>
        /// Same query as GetStringValue, but the scalar is awaited; the connection itself is still
        /// opened synchronously in GetValueAsync.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetStringValueAsync(string key, string defaultValue = null)
        {
            return await GetValueAsync(key, defaultValue, async sqlCommand =>
            {
                sqlCommand.CommandText = "SELECT Value FROM ApplicationSettings WHERE [Key]=@key";
                return (string)await sqlCommand.ExecuteScalarAsync();
            });
        }

        /// <summary>
        /// Null or empty text, including a missing row, gives null; a malformed JSON value is not
        /// caught here, so the deserializer's exception reaches the caller.
        /// </summary>
        public T GetObject<T>(string key) where T : class
        {
            var value = GetStringValue(key);
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<T>(value);
        }

        public async System.Threading.Tasks.Task<T> GetObjectAsync<T>(string key) where T : class
        {
            var value = await GetStringValueAsync(key);
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// A null object becomes a null string, which SetValue turns into a DELETE of the row
        /// rather than storing the text "null".
        /// </summary>
        public void SetObject<T>(string key, T value) where T : class
        {
            string stringValue = null;
            if (value != null)
            {
                stringValue = JsonConvert.SerializeObject(value);
            }
            SetValue(key, stringValue);
        }



        /// <summary>
        /// Async counterpart of SetObject with the same null-means-delete rule.
        /// </summary>
        public async System.Threading.Tasks.Task SetObjectAsync<T>(string key, T value) where T : class
        {
            string stringValue = null;
            if (value != null)
            {
                stringValue = JsonConvert.SerializeObject(value);
            }
            await SetValueAsync(key, stringValue);
        }

        /// <summary>
        /// The setter resets the field instead of storing value, so the next get reads back what
        /// the database actually holds.
        /// </summary>
        public bool SetupCompleted
        {
            get { return _setupCompleted ?? (_setupCompleted = GetBoolValue(SetupCompletedKey)).Value; }
            set
            {
                SetValue(SetupCompletedKey, value);
                _setupCompleted = null;
            }
        }

        public int DatabaseSchemaVersion
        {
            // Defaults to 0 when the table, row or connection string is missing.
            get { return _databaseSchemaVersion ?? (_databaseSchemaVersion = GetIntValue(DatabaseSchemaVersionKey)).Value; }
            set
            {
                SetValue(DatabaseSchemaVersionKey, value.ToString());
                _databaseSchemaVersion = null;
            }
        }

        /// <summary>
        /// Read-only and typed bool?, yet after the first read the field always has a value, so
        /// callers never receive null.
        /// </summary>
        public bool? ForceCleanUpJob
        {
            get
            {
                if (!_forceCleanUpJob.HasValue)
                {
                    var value = GetBoolValue(ForceCleanUpJobKey);
                    _forceCleanUpJob = value;
                    return value;
                }
                return _forceCleanUpJob;
            }
        }

        public bool VaultGalleryPageFeatureEnabled
        {
            get
            {
                return _vaultGalleryPageFeatureEnabled ?? (_vaultGalleryPageFeatureEnabled = GetBoolValue(VaultGalleryPageFeatureEnabledKey)).Value;
            }
            set
            {
                SetValue(VaultGalleryPageFeatureEnabledKey, value);
                _vaultGalleryPageFeatureEnabled = null;
            }
        }

        public bool ConvertIndexFormatJobAdded
        {
            get { return _convertIndexFormatJobAdded ?? (_convertIndexFormatJobAdded = GetBoolValue(ConvertIndexFormatJobAddedKey)).Value; }
            set
            {
                SetValue(ConvertIndexFormatJobAddedKey, value);
                _convertIndexFormatJobAdded = null;
            }
        }

        /// <summary>
        /// Stored under the AreaOfInterestJobAdded key although the property holds an int, written
        /// as its decimal string.
        /// </summary>
        public int AreaOfInterestJobRunAtVersion
        {
            get { return _areaOfInterestJobAdded ?? (_areaOfInterestJobAdded = GetIntValue(AreaOfInterestJobAddedKey)).Value; }
            set
            {
                SetValue(AreaOfInterestJobAddedKey, value.ToString());
                _areaOfInterestJobAdded = null;
            }
        }

        public bool VaultSynchronizationJobAdded
        {
            get { return _vaultSynchronizationJobAdded ?? (_vaultSynchronizationJobAdded = GetBoolValue(VaultSynchronizationJobAddedKey)).Value; }
            set
            {
                SetValue(VaultSynchronizationJobAddedKey, value);
                _vaultSynchronizationJobAdded = null;
            }
        }

        public bool EnableRegisterUser
        {
            get { return _enableRegisterUser ?? (_enableRegisterUser = GetBoolValue(EnableRegisterUserKey)).Value; }
            set
            {
                SetValue(EnableRegisterUserKey, value);
                _enableRegisterUser = null;
            }
        }

        public string RecaptchaClientString
        {
            get
            {
                // Unlike the other properties, the getter memoises whatever comes back, including
                // this default when no row exists.
                return _recaptchaClientString ?? (_recaptchaClientString = GetStringValue(RecaptchaClientKey, "RECAPTCHA_SITE_KEY_PLACEHOLDER"));
            }
            set
            {
                // The setter writes through and keeps value in the field; assigning null deletes
                // the row and clears the field, so the next get returns the default again.
                SetValue(RecaptchaClientKey, value);
                _recaptchaClientString = value;
            }
        }

        public string RecaptchaSecretString
        {
            get
            {
                return _recaptchaSecretString ?? (_recaptchaSecretString = GetStringValue(RecaptchaSecretKey, "RECAPTCHA_SECRET_KEY_PLACEHOLDER"));
            }
            set
            {
                SetValue(RecaptchaSecretKey, value);
                _recaptchaSecretString = value;
            }
        }

        public int ImageAnalyzerMinConfidence
        {
            // Default 85 applies when no row exists or its Value does not convert to int.
            get { return _imageAnalyzerMinConfidence ?? (_imageAnalyzerMinConfidence = GetIntValue(ImageAnalyzerMinConfidenceKey, 85)).Value; }
            set
            {
                SetValue(ImageAnalyzerMinConfidenceKey, value.ToString());
                _imageAnalyzerMinConfidence = null;
            }
        }

        public string ImageAnalyzerLanguage
        {
            get { return _imageAnalyzerLanguage ?? (_imageAnalyzerLanguage = GetStringValue(ImageAnalyzerLanguageKey)); }
            set
            {
                SetValue(ImageAnalyzerLanguageKey, value);
                _imageAnalyzerLanguage = null;
            }
        }

        /// <summary>
        /// Only the first read per cache lifetime hits the database; a missing or empty row yields
        /// a fresh SearchIndexStatus, which is then cached.
        /// </summary>
        public SearchIndexStatus SearchIndexStatus
        {
            get
            {
                return _cache.GetOrCreate(SearchIndexStatusKey, Cache.NoSlidingExpiration, Cache.NoAbsoluteExpiration, () => GetObject<SearchIndexStatus>(SearchIndexStatusKey) ?? new SearchIndexStatus());
            }
            set
            {
                // Writes the database first, so if SetObject throws the cache keeps the old value.
                SetObject(SearchIndexStatusKey, value);
                _cache.AddOrUpdate(SearchIndexStatusKey, value);
            }
        }

        /// <summary>
        /// Not memoised: every get runs a query, so changes made by other processes are seen at
        /// once.
        /// </summary>
        public string SecurityManagerFactoryConfiguration
        {
            get
            {
                return GetStringValue(SecurityManagerFactoryConfigurationKey);
            }
            set
            {
                SetValue(SecurityManagerFactoryConfigurationKey, value);
            }
        }

        public InstanceSettings InstanceSettings
        {
            get
            {
                // Memoised until the setter or Clear resets the field; the raw string, possibly
                // null when no row exists, is handed to InstanceSettings.Parse.
                if (_instanceSettings is null)
                {
                    var value = GetStringValue(InstanceSettingsKey);
                    _instanceSettings = InstanceSettings.Parse(value);
                }

                return _instanceSettings;
            }
            set
            {
                // A null value deletes the row; otherwise the object's own JSON form is stored.
                var jsonValue = value?.ToJson();
                SetValue(InstanceSettingsKey, jsonValue);
                _instanceSettings = null;
            }
        }

        /// <summary>
        /// Not memoised; each read deserializes afresh and falls back to a new default instance
        /// when nothing is stored.
        /// </summary>
        public ConsentAgreementSettings ConsentAgreementSettings
        {
            get
            {
                return GetObject<ConsentAgreementSettings>(ConsentAgreementSettingsKey) ?? new ConsentAgreementSettings();
            }
            set
            {
                SetObject(ConsentAgreementSettingsKey, value);
            }
        }

        /// <summary>
        /// Resets every memoised field and the in-process cache; the static table-exists flag is
        /// left set.
        /// </summary>
        public void Clear()
        {
            _cache.Clear();
            _areaOfInterestJobAdded = null;
            _convertIndexFormatJobAdded = null;
            _databaseSchemaVersion = null;
            _enableRegisterUser = null;
            _forceCleanUpJob = null;
            _imageAnalyzerLanguage = null;
            _imageAnalyzerMinConfidence = null;
            _recaptchaClientString = null;
            _recaptchaSecretString = null;
            _setupCompleted = null;
            _vaultGalleryPageFeatureEnabled = null;
            _vaultSynchronizationJobAdded = null;
            _instanceSettings = null;
        }

        /// <summary>
        /// Shared read path: no connection string, a missing table, a null result or any exception
        /// all produce defaultValue, so reads never throw SQL or connection errors to callers.
        /// </summary>
        private T GetValue<T>(string key, T defaultValue, Func<SqlCommand, T> valueRetriever)
        {
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                return defaultValue;
            }
            try
            {
                using (var con = new SqlConnection(_connectionString))
                {
                    con.Open();
                    using (var sqlCommand = con.CreateCommand())
                    {
                        // The existence check reuses this command; its CommandText is overwritten
                        // afterwards by valueRetriever, so the check must run before the
                        // retriever.
                        if (!SettingsTableExists(sqlCommand))
                        {
                            return defaultValue;
                        }
                        // The key always travels as a parameter; the retriever only sets
                        // CommandText and executes.
                        sqlCommand.Parameters.Add("@key", System.Data.SqlDbType.NVarChar).Value = key;
                        var returnValue = valueRetriever(sqlCommand);
                        // For reference results, a missing row (null) falls back to defaultValue;
                        // int and bool retrievers already return the default themselves.
                        return returnValue ?? defaultValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Cannot get application setting for key {key} from db", ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Mirrors GetValue step for step, differing only in awaiting the retriever.
        /// </summary>
        private async System.Threading.Tasks.Task<T> GetValueAsync<T>(string key, T defaultValue, Func<SqlCommand, System.Threading.Tasks.Task<T>> valueRetrieverAsync)
        {
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                return defaultValue;
            }
            try
            {
                using (var con = new SqlConnection(_connectionString))
                {
                    con.Open();
                    using (var sqlCommand = con.CreateCommand())
                    {
                        if (!SettingsTableExists(sqlCommand))
                        {
                            return defaultValue;
                        }
                        sqlCommand.Parameters.Add("@key", System.Data.SqlDbType.NVarChar).Value = key;
                        var returnValue = await valueRetrieverAsync(sqlCommand);
                        return returnValue ?? defaultValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Cannot get application setting for key {key} from db", ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Takes any IDbCommand so read and write paths can pass the command they already hold.
        /// </summary>
        private static bool SettingsTableExists(IDbCommand sqlCommand)
        {
            if (_settingsTableExists)
            {
                return true;
            }
            // Counts user tables named dbo.ApplicationSettings, so the scalar is 0 or 1.
            sqlCommand.CommandText = "select COUNT(*) from dbo.sysobjects where id = object_id(N'[dbo].[ApplicationSettings]') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
            if ((int)sqlCommand.ExecuteScalar() == 0) return false;
            _settingsTableExists = true;
            return true;
        }

        /// <summary>
        /// true is stored as "1" and false as "0", e.g. SetupCompleted = true writes "1" under
        /// SetupCompleted.
        /// </summary>
        private void SetValue(string key, bool value)
        {
            SetValue(key, value ? "1" : "0");
        }

        /// <summary>
        /// Unlike reads, writes surface failures: a missing connection string or table throws
        /// QuasaRoCoreException, and SQL errors propagate because nothing is caught here.
        /// </summary>
        private void SetValue(string key, string value)
        {
            // Read-only mode skips the write and only logs a warning, so callers get no exception
            // and memoised values are still reset by the property setters.
            if (ApplicationSettings.Instance.IsReadOnly)
            {
                Log.Warn($"ApplicationSettings {key} couldn't be set since database is in readonly mode");
                return;
            }
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                throw new QuasaRoCoreException(
                    "Cannot set value without a configured connection string");
            }
            using (var con = new SqlConnection(_connectionString))
            {
                con.Open();
                using (var sqlCommand = con.CreateCommand())
                {
                    if (!SettingsTableExists(sqlCommand))
                    {
                        throw new QuasaRoCoreException("Missing ApplicationSettings table in database");
                    }
                    sqlCommand.Parameters.Add("@key", System.Data.SqlDbType.NVarChar).Value = key;
                    // A null value deletes the row, so a later read returns the caller's default
                    // instead of an empty value.
                    if (value == null)
                    {
                        sqlCommand.CommandText = @"
BEGIN TRAN
IF EXISTS(SELECT * FROM ApplicationSettings WHERE [Key]=@key)
BEGIN
    DELETE FROM ApplicationSettings WHERE [Key]=@key
END
COMMIT TRAN
";
                    }
                    else
                    {
                        sqlCommand.Parameters.Add("@value", System.Data.SqlDbType.NVarChar).Value = value;
                        // Upsert: updates the row when the key exists, otherwise inserts it, with
                        // the check and the write inside one transaction.
                        sqlCommand.CommandText = @"
BEGIN TRAN
IF EXISTS(SELECT * FROM ApplicationSettings WHERE [Key]=@key)
BEGIN
    UPDATE ApplicationSettings SET Value=@value WHERE [Key]=@key
END
ELSE
BEGIN
    INSERT INTO ApplicationSettings([Key], Value) Values(@key,@value)
END
COMMIT TRAN
";
                    }

                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same checks and SQL as SetValue; only execution is awaited, the connection opens
        /// synchronously.
        /// </summary>
        private async System.Threading.Tasks.Task SetValueAsync(string key, string value)
        {
            if (ApplicationSettings.Instance.IsReadOnly)
            {
                Log.Warn($"ApplicationSettings {key} couldn't be set since database is in readonly mode");
                return;
            }
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                throw new QuasaRoCoreException(
                    "Cannot set value without a configured connection string");
            }
            using (var con = new SqlConnection(_connectionString))
            {
                con.Open();
                using (var sqlCommand = con.CreateCommand())
                {
                    if (!SettingsTableExists(sqlCommand))
                    {
                        throw new QuasaRoCoreException("Missing ApplicationSettings table in database");
                    }
                    sqlCommand.Parameters.Add("@key", System.Data.SqlDbType.NVarChar).Value = key;
                    if (value == null)
                    {
                        sqlCommand.CommandText = @"
BEGIN TRAN
IF EXISTS(SELECT * FROM ApplicationSettings WHERE [Key]=@key)
BEGIN
    DELETE FROM ApplicationSettings WHERE [Key]=@key
END
COMMIT TRAN
";
                    }
                    else
                    {
                        sqlCommand.Parameters.Add("@value", System.Data.SqlDbType.NVarChar).Value = value;
                        sqlCommand.CommandText = @"
BEGIN TRAN
IF EXISTS(SELECT * FROM ApplicationSettings WHERE [Key]=@key)
BEGIN
    UPDATE ApplicationSettings SET Value=@value WHERE [Key]=@key
END
ELSE
BEGIN
    INSERT INTO ApplicationSettings([Key], Value) Values(@key,@value)
END
COMMIT TRAN
";
                    }

                    // Like the sync version, exceptions from the database reach the awaiting
                    // caller.
                    await sqlCommand.ExecuteNonQueryAsync();
                }
            }
        }

        #endregion

    }


}

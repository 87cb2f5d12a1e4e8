/*
 * Reads and migrates a QuasaRo image database, reached through IVConnectionString, against an
 * EPiServer database, reached through EPiConnectionString, for the installer held in Installer.
 * Every query opens its own short-lived SqlConnection. Most failures are logged and forwarded to
 * the installer through ErrorText instead of being thrown, so a caller's sequence of steps keeps
 * running after one step fails. RunUserFix works on cached IS_Users and IS_Groups rows: it merges
 * rows that GetByNameIgnoreCase returns for one name, fills missing EPiID values from tblSID, and
 * then drops the caches. ConvertUsers rewrites the numeric user and group IDs in the referencing
 * tables to those EPiID values and drops IS_Users and IS_Groups, after which
 * GetUnconvertedIVTables, GetQuasaRoSiDs, GetSidTranslation and the ConvertTable methods swap the
 * remaining integer ID columns for name columns.
 */
namespace QuasaRo.Installation.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Data.SqlClient;
    using System.Text;
    using Beldavia.Data;
    using QuasaRo.Models;
    using QuasaRo.Providers;

    using Beldavia.Installation;
    using Beldavia.Installation.Event;

    /// <summary>
    /// Callers reach the object only through Instance, because the constructor is private. The
    /// cached user, group and flag fields therefore live on one object that every caller shares for
    /// the rest of the run.
    /// </summary>
    public class DataFactory
    {
        private static DataFactory _instance = null;
        public static DataFactory Instance
        {
            // The ?? assignment creates the instance on the first read and stores it, so later
            // reads return that same object.
            get { return _instance ?? (_instance = new DataFactory()); }
        }

        /// <summary>
        /// Rows of IS_Users as User objects, filled by LoadUsers and read through Users. RunUserFix
        /// sets it back to null so the next read reloads it.
        /// </summary>
        private UserList _users;
        /// <summary>
        /// Rows of IS_Groups, held as User objects in a UserList, the same type used for user rows.
        /// LoadGroups fills it.
        /// </summary>
        private UserList _groups;
        /// <summary>
        /// Distinct ID values from IS_Users, which are the names RunUserFix iterates. The list is
        /// refetched whenever it is null or empty.
        /// </summary>
        private string[] _userNames;
        /// <summary>
        /// Distinct ID values from IS_Groups, fetched and refetched under the same rule as
        /// _userNames.
        /// </summary>
        private string[] _groupNames;
        /// <summary>
        /// Cached answer of IsUsersTableExists, meaningful only once _iSUsersTableExistsChecked is
        /// true. ConvertUsers sets it to false after dropping IS_Users.
        /// </summary>
        private bool _iSUsersTableExists = false;
        /// <summary>
        /// Set before the existence query runs, so a failed query also leaves the answer cached as
        /// false.
        /// </summary>
        private bool _iSUsersTableExistsChecked = false;
        /// <summary>
        /// Starts false and is only ever set to true, either by a positive count or by a failed
        /// count query in FormatNeedsConversion.
        /// </summary>
        private bool _formatNeedsConversion = false;
        /// <summary>
        /// Set once the count query in FormatNeedsConversion has been attempted. While
        /// IS_FormatInformations is missing it stays false, so each read checks again.
        /// </summary>
        private bool _formatNeedsConversionChecked = false;
        /// <summary>
        /// Cached assembly file name without its extension, filled by QuasaRoEPiServerDll.
        /// </summary>
        private string _dll;
        public bool IsUpgradeFrom2_1 = false;

        public string EPiConnectionString { get; set; }
        /// <summary>
        /// Returns a new, unopened SqlConnection on every read. Each method therefore reads it once
        /// into a local, then opens and closes that instance itself; two reads would give two
        /// separate connections.
        /// </summary>
        public SqlConnection EPiConn
        {
            get
            {
                return new SqlConnection(this.EPiConnectionString);
            }
        }

        public string IVConnectionString { get; set; }
        /// <summary>
        /// Same pattern as EPiConn for the QuasaRo database, which most queries in this class use.
        /// </summary>
        public SqlConnection IVConn
        {
            get
            {
                return new SqlConnection(this.IVConnectionString);
            }
        }

        /// <summary>
        /// Loads on demand: a null or empty cache triggers LoadUsers. When IS_Users has no rows or
        /// the load failed, every read queries the database again.
        /// </summary>
        public UserList Users
        {
            get
            {
                if (_users == null || _users.Count == 0)
                    this.LoadUsers();
                return _users;
            }
        }

        /// <summary>
        /// Same on-demand load as Users, using LoadGroups, with the same repeat querying when the
        /// cache is empty.
        /// </summary>
        public UserList Groups
        {
            get
            {
                if ( _groups == null || _groups.Count == 0)
                    LoadGroups();
                return _groups;
            }
        }

        /// <summary>
        /// Fetches distinct names only while the cache is null or empty. The ?? fallback means
        /// callers get an empty array, never null.
        /// </summary>
        public string[] UserNames
        {
            get
            {
                if (_userNames == null || _userNames.Length == 0)
                    _userNames = GetDistinctUserNames();
                return _userNames ?? new string[0];
            }
        }

        /// <summary>
        /// Same lazy fill as UserNames, from IS_Groups. GetDistinctGroupNames returns an array,
        /// which is empty when its query failed before reading rows.
        /// </summary>
        public string[] GroupNames
        {
            get
            {
                if (_groupNames == null || _groupNames.Length == 0)
                    _groupNames = GetDistinctGroupNames();
                return _groupNames;
            }
        }

        /// <summary>
        /// Write-only error channel. Each assignment wraps the text in an error-type
        /// BackgroundWorkerMessage titled Error with Success false and hands it to
        /// Installer.SendMessage. Installer must therefore be set before any catch block that
        /// assigns ErrorText runs.
        /// </summary>
        private string ErrorText
        {
            set
            {
                BackgroundWorkerMessage msg = new BackgroundWorkerMessage(value);
                msg.MessageType = MessageTypes.Error;
                msg.Title = "Error";
                msg.Success = false;
                Installer.SendMessage(msg);
            }
        }

        public QuasaRoInstallation Installer { get; set; }

        /// <summary>
        /// Runs the existence query at most once. After the first read the cached answer is
        /// returned even if the table changes later; the only change afterwards comes from
        /// ConvertUsers clearing the cached value itself.
        /// </summary>
        public bool IsUsersTableExists
        {
            get
            {
                if (this._iSUsersTableExistsChecked)
                    return this._iSUsersTableExists;

                _iSUsersTableExistsChecked = true;
                _iSUsersTableExists = false;
                SqlConnection conn = this.IVConn;
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                // object_id returns NULL for an object that does not exist, so the count is 0 when
                // dbo.IS_Users is absent and 1 when it exists as a user table.
                cmd.CommandText = "select count(*) from dbo.sysobjects where id = object_id(N'[dbo].[IS_Users]') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
                SqlDataReader reader = null;
                try
                {
                    conn.Open();
                    reader = cmd.ExecuteReader();
                    if (reader != null && reader.Read())
                    {
                        int tableCount = reader.GetInt32(0);
                        _iSUsersTableExists = tableCount > 0;
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and reported, and the property then answers false,
                    // which makes ConvertUsers return without doing anything.
                    Log.Error("Error checking for user table", ex);
                    ErrorText = "Error checking for user table: " + ex.Message;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                }

                return this._iSUsersTableExists;
            }
        }

        /// <summary>
        /// Unlike IsUsersTableExists, this answer is not cached: each read opens a connection and
        /// runs the query again. A failed query reports an error and answers false.
        /// </summary>
        public bool IsFormatInformationsTableExists
        {
            get
            {
                bool tableExists = false;
                SqlConnection conn = this.IVConn;
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "select count(*) from dbo.sysobjects where id = object_id(N'[dbo].[IS_FormatInformations]') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
                SqlDataReader reader = null;
                try
                {
                    conn.Open();
                    reader = cmd.ExecuteReader();
                    if (reader != null && reader.Read())
                    {
                        int tableCount = reader.GetInt32(0);
                        tableExists = tableCount > 0;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error checking for format information table", ex);
                    ErrorText = "Error checking for format information table: " + ex.Message;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                }

                return tableExists;
            }
        }

        /// <summary>
        /// Answers true when some IS_DataObjects row has no matching IS_FormatInformations row,
        /// when IS_FormatInformations is missing, or when the count fails. A missing table returns
        /// true before the checked flag is set, so that case is examined again on every read. The
        /// other outcomes are cached.
        /// </summary>
        public bool FormatNeedsConversion
        {
            get
            {
                if (!this._formatNeedsConversionChecked)
                {
                    if (!this.IsFormatInformationsTableExists)
                        return true;

                    this._formatNeedsConversionChecked = true;
                    SqlConnection conn = this.IVConn;
                    SqlUtil reader = null;
                    try
                    {
                        SqlCommand cmd = conn.CreateCommand();
                        cmd.CommandType = System.Data.CommandType.Text;
                        // Counts data objects without a format row. Example: 10 objects of which 7
                        // have format rows give a count of 3, and conversion is needed; a count of
                        // 0 leaves the cached answer false.
                        cmd.CommandText = "select count(*) from IS_DataObjects where DataObject_id not in( select DataObject_id from IS_FormatInformations )";
                        conn.Open();
                        int count = 0;
                        reader = new SqlUtil(cmd.ExecuteReader());
                        if (reader.Read())
                        {
                            count = reader.GetInt(0);
                        }
                        if (count > 0)
                            this._formatNeedsConversion = true;
                    }
                    catch (Exception ex)
                    {
                        // A failed count is only logged as a warning, not sent to the installer,
                        // and is treated as needing conversion.
                        Log.Warn("Error calculating format needs conversion", ex);
                        this._formatNeedsConversion = true;
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                        conn.Close();
                        conn.Dispose();
                    }
                }

                return this._formatNeedsConversion;
            }
        }

        public string QuasaRoEPiServerDll
        {
            get
            {
                if (string.IsNullOrEmpty(this._dll))
                {
                    // Searches files\www\bin under InstallationHelper.SetupDirectory. Unlike the
                    // database members, problems here throw exceptions instead of being reported
                    // through ErrorText.
                    string binDir = System.IO.Path.Combine(InstallationHelper.SetupDirectory, @"files\www\bin\");
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(binDir);
                    // Exactly one matching assembly must exist in the setup's bin folder. The
                    // result is the file name without .dll and is cached:
                    // QuasaRo.EPiServer6.dll gives QuasaRo.EPiServer6.
                    System.IO.FileInfo[] filenames = di.GetFiles("QuasaRo.EPiServer*.dll");
                    if (filenames.Length == 0)
                        throw new Exception("Configuration error! No QuasaRo.EPiServerX.dll assembly found in installation.");
                    else if (filenames.Length > 1)
                        throw new Exception("Configuration error! More than one QuasaRo.EPiServerX.dll assembly found in installation.");
                    else
                        this._dll = filenames[0].Name.Replace(".dll", "");
                }
                // Logs the name on every read, including reads that return the cached value.
                Log.Info("QuasaRoEPiServerDll = " + this._dll);
                return this._dll;
            }
        }

        public Version CurrentVersion { get; set; }

        /// <summary>
        /// Private, so Instance is the only place an object is created.
        /// </summary>
        private DataFactory()
        {
        }

        /// <summary>
        /// Fills _users from IS_Users. A NULL EPiID selects the two-argument User constructor;
        /// otherwise the third column is passed as the EPiID. The list is replaced before the query
        /// runs, so a failure leaves an empty list and the next Users read tries again.
        /// </summary>
        private void LoadUsers()
        {
            this._users = new UserList();
            
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            try
            {
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                // Columns are read by position: 0 is User_ID, 1 is the ID column aliased as name,
                // and 2 is EPiID.
                cmd.CommandText = "select User_ID, ID as name, EPiID from IS_Users";
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    if (reader.IsDBNull(2))
                        this._users.Add(new User(reader.GetInt32(0), reader.GetString(1)));
                    else
                        this._users.Add(new User(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2)));
                }
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Exception loading QuasaRo users", ex);
                ErrorText = "Exception loading QuasaRo users: " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Same as LoadUsers, but for IS_Groups. Each group becomes a User object, so group rows
        /// use the same ID, Name and EPiID members as users.
        /// </summary>
        private void LoadGroups()
        {
            this._groups = new UserList();
            
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            try
            {
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "select Group_ID, ID as name, EPiID from IS_Groups";
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    if (reader.IsDBNull(2))
                        this._groups.Add(new User(reader.GetInt32(0), reader.GetString(1)));
                    else
                        this._groups.Add(new User(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2)));
                }
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Exception loading QuasaRo groups: ", ex);
                ErrorText = "Exception loading QuasaRo groups: " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Collects the distinct IS_Users ID values into an array. Whether names differing only in
        /// letter case count as distinct depends on the column's collation. After a failure it
        /// returns whatever rows were read before it, possibly none.
        /// </summary>
        private string[] GetDistinctUserNames()
        {
            ArrayList list = new ArrayList();
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            try
            {
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "select distinct ID as name from IS_Users";
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    list.Add(reader.GetString(0));
                }
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Exception loading QuasaRo usernames: ", ex);
                ErrorText = "Exception loading QuasaRo usernames: " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }

            // Copies the untyped ArrayList into a string array. An empty list gives an empty
            // array, not null.
            string[] sArray = new string[list.Count];
            for (int i = 0; i < list.Count; i++) sArray[i] = (string)list[i];
            return sArray;
        }

        /// <summary>
        /// Same as GetDistinctUserNames, but reads the distinct ID values of IS_Groups.
        /// </summary>
        private string[] GetDistinctGroupNames()
        {
            ArrayList list = new ArrayList();
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            try
            {
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "select distinct ID as name from IS_Groups";
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    list.Add(reader.GetString(0));
                }
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Exception loading QuasaRo usernames: ", ex);
                ErrorText = "Exception loading QuasaRo usernames: " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }

            string[] sArray = new string[list.Count];
            for (int i = 0; i < list.Count; i++) sArray[i] = (string)list[i];
            return sArray;
        }


        /// <summary>
        /// Replaces the QuasaRo user and group IDs stored in the referencing tables with each row's
        /// EPiID, then drops IS_Users and IS_Groups. All statements run on one open connection
        /// without a transaction. If a statement fails partway, the earlier statements stay
        /// applied, and the error is logged and reported, not thrown.
        /// </summary>
        public void ConvertUsers()
        {
            // Skip the conversion if the user table doesn't exist in the DB.
            if (!this.IsUsersTableExists)
                return;
            
            SqlConnection conn = this.IVConn;
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            SqlUtil rdr = null;
            try
            {
                conn.Open();
                // Negating every stored ID first keeps old and new values apart. Example: user 5
                // maps to EPiID 12 and user 12 maps to 30. After negation the rows hold -5 and
                // -12. WHERE User_ID = -5 sets 12 and WHERE User_ID = -12 sets 30, and the rows
                // just set to 12 are not matched again because they are positive.
                cmd.CommandText = "UPDATE IS_UserRights SET User_ID = User_ID * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE IS_UserSessions SET User_ID = User_ID * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE IS_ImageStoreUsers SET User_ID = User_ID * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE IS_DataObjects SET User_ID = User_ID * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE IS_Orders SET UserId = UserId * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE IS_UsersGroups SET UserID = UserID * -1";
                cmd.ExecuteNonQuery();
                // Reads each user's ID and EPiID into a list first, because the reader has to be
                // closed before the UPDATE commands run on the same connection.
                cmd.CommandText = "SELECT User_ID, EPiID FROM IS_Users";
                UserList userlist = new UserList();
                rdr = new SqlUtil(cmd.ExecuteReader());
                while (rdr.Read())
                {
                    // The name is not needed for remapping, so null is passed. The EPiID comes
                    // from the SqlUtil GetInt32 overload called with 0 as its second argument.
                    userlist.Add(new User(rdr.GetInt32(0),null,rdr.GetInt32(1,0)));
                }
                // Closing the reader frees the connection for ExecuteNonQuery. SqlClient rejects
                // further commands on a connection with an open reader unless multiple active
                // result sets are enabled.
                rdr.Close();

                foreach (User user in userlist)
                {
                  // Users whose EPiID reads as 0 or below are skipped here. Their rows keep the negated ID
                  // after IS_Users is dropped below.
                  if (user.EPiID > 0)
                  {
                    // Produces text such as UPDATE IS_UserRights SET User_ID = 12 WHERE User_ID =
                    // -5 from the two integers of one user.
                    cmd.CommandText = "UPDATE IS_UserRights SET User_ID = " + user.EPiID + " WHERE User_ID = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_UserSessions SET User_ID = " + user.EPiID + " WHERE User_ID = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_ImageStoreUsers SET User_ID = " + user.EPiID + " WHERE User_ID = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_DataObjects SET User_ID = " + user.EPiID + " WHERE User_ID = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_UserSessions SET User_ID = " + user.EPiID + " WHERE User_ID = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_Orders SET UserId = " + user.EPiID + " WHERE UserId = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_UsersGroups SET UserID = " + user.EPiID + " WHERE UserID = -" + user.ID;
                    cmd.ExecuteNonQuery();
                  }
                }
                // The user tables now hold EPiID values, or negated IDs for skipped users, so
                // IS_Users is no longer read by this method.
                cmd.CommandText = "DROP TABLE IS_Users";
                cmd.ExecuteNonQuery();
                // Sets the 16 bit in every IS_ImageStoreUsers Rights value. The OR keeps all other
                // bits and leaves rows that already had it unchanged.
                cmd.CommandText = "UPDATE IS_ImageStoreUsers SET Rights = Rights | 16";
                cmd.ExecuteNonQuery();
                // The group pass repeats the same negate, remap and drop order, for GroupID in
                // IS_UsersGroups and Group_ID in IS_GroupRights and IS_ImageStoreGroups.
                cmd.CommandText = "UPDATE IS_UsersGroups SET GroupID = GroupID * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE IS_GroupRights SET Group_ID = Group_ID * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE IS_ImageStoreGroups SET Group_ID = Group_ID * -1";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "SELECT Group_ID, EPiID FROM IS_Groups";
                rdr.Close();
                rdr = new SqlUtil(cmd.ExecuteReader());
                UserList grouplist = new UserList();
                while (rdr.Read())
                {
                    grouplist.Add(new User(rdr.GetInt32(0), null, rdr.GetInt32(1,0)));
                }
                rdr.Close();
                foreach (User user in grouplist)
                {
                  // Groups with an EPiID of 0 or below keep their negated ID, as users do above.
                  if (user.EPiID > 0)
                  {
                    cmd.CommandText = "UPDATE IS_UsersGroups SET GroupID = " + user.EPiID + " WHERE GroupID = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_GroupRights SET Group_ID = " + user.EPiID + " WHERE Group_ID = -" + user.ID;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE IS_ImageStoreGroups SET Group_ID = " + user.EPiID + " WHERE Group_ID = -" + user.ID;
                    cmd.ExecuteNonQuery();
                  }
                }
                cmd.CommandText = "DROP TABLE IS_Groups";
                cmd.ExecuteNonQuery();
                // Same 16 bit OR for group album rights, applied only after IS_Groups is gone.
                cmd.CommandText = "UPDATE IS_ImageStoreGroups SET Rights = Rights | 16";
                cmd.ExecuteNonQuery();
                // Only the value is cleared; the checked flag stays true. IsUsersTableExists then
                // answers false without querying, so a repeated ConvertUsers call returns at its
                // first check.
                this._iSUsersTableExists = false;

            }
            catch (Exception ex)
            {
                Log.Error("Error converting users: ", ex);
                this.ErrorText = "Error converting users: " + ex.Message;
            }
            finally
            {
                if (rdr != null)
                    rdr.Close();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }            
        }

        /// <summary>
        /// For each distinct name, the cached rows that GetByNameIgnoreCase returns decide the
        /// action. Two or more rows are merged by FixDuplicateUsers, and a single row whose EPiID
        /// is exactly 0 gets its EPiID looked up. Groups follow the same rules. The caches stay in
        /// place through both loops and are reset only at the end, so rows changed by the fixes
        /// still appear in Users and Groups until then.
        /// </summary>
        public void RunUserFix()
        {
            string[] userNames = this.UserNames;
            foreach (string name in userNames)
            {
                UserList duplUsers = this.Users.GetByNameIgnoreCase(name);
                if (duplUsers.Count > 0)
                {
                    // A count of 0 means the cached rows hold no match for this name, and nothing
                    // is done for it.
                    if (duplUsers.Count > 1)
                        this.FixDuplicateUsers(duplUsers);
                    else if (duplUsers[0].EPiID == 0)
                    {
                        // The lookup writes the new EPiID onto the cached User object as well as
                        // into IS_Users when it is positive.
                        this.FixMissingEpiIDUser(duplUsers[0]);
                        int ok = duplUsers[0].EPiID;
                    }
                }
            }

            string[] groupNames = this.GroupNames;
            foreach (string name in groupNames)
            {
                UserList duplGroups = this.Groups.GetByNameIgnoreCase(name);
                if (duplGroups.Count > 0)
                {
                    if (duplGroups.Count > 1)
                        this.FixDuplicateGroups(duplGroups);
                    else if (duplGroups[0].EPiID == 0)
                    {
                        this.FixMissingEpiIDGroup(duplGroups[0]);
                        int ok = duplGroups[0].EPiID;
                    }
                }
            }

            // Clearing all four caches makes the next read of Users, Groups, UserNames or
            // GroupNames reload the merged rows from the database.
            this._groups = null; 
            this._users = null;
            this._groupNames = null;
            this._userNames = null;
        }

        /// <summary>
        /// Merges the first two groups of the list into one row. The kept row, oldGroup, is
        /// groups[0] when its EPiID is 0 or below, otherwise groups[1]. The other row, newGroup,
        /// gives its EPiID to the kept row and is then deleted. Example: groups[0] has EPiID 0 and
        /// groups[1] has 7, so groups[0] is kept and receives 7; if groups[0] has 7 instead,
        /// groups[1] is kept.
        /// </summary>
        private void FixDuplicateGroups(UserList groups)
        {
            User oldGroup = (groups[0].EPiID <= 0 ? groups[0] : groups[1]);
            User newGroup = (groups[0].EPiID <= 0 ? groups[1] : groups[0]);

            // When the donor row also lacks an EPiID, it is looked up by name in tblSID. The
            // lookup gives -1 when no row matches and 0 when the query fails, and whatever it
            // returns is written to IS_Groups below.
            if (newGroup.EPiID <= 0)
                newGroup.EPiID = this.GetEPiGroupID(newGroup.Name);

            SqlConnection conn = this.IVConn;
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
                        
            try
            {
                // This connection carries the writes. LoadGroupRights and LoadGroupAlbumRights
                // each open and close their own connection.
                conn.Open();
                
                // update IS_GroupRights
                this.LoadGroupRights(oldGroup);
                // Both loads overwrite the group's UserRights property, so the rights merge must
                // finish before the album loads below replace it.
                this.LoadGroupRights(newGroup);

                // Merge rule: each right id appears once, and where both groups have it the values
                // are ORed. Example: old has right 3 = 1, and new has right 3 = 4 and right 5 = 2,
                // which gives 3 = 5 and 5 = 2.
                UserRightList rights = new UserRightList();
                // add all rights for the old group
                foreach (UserRight r in oldGroup.UserRights)
                    rights.Add(new UserRight(r.ID, r.RightsValue));

                // update any rights that have conflicts
                foreach (UserRight r in newGroup.UserRights)
                {
                    UserRight r2 = rights.GetById(r.ID);
                    if (r2 == null)
                    {
                        r2 = new UserRight(r.ID, r.RightsValue);
                        rights.Add(r2);
                    }
                    else
                        r2.RightsValue = r2.RightsValue | r.RightsValue;
                }

                // now write the in-memory rights to the database
                cmd.CommandText = "delete from IS_GroupRights where Group_ID in( " + oldGroup.ID + "," + newGroup.ID + ")";
                // Rows of both groups are deleted, and the merged set is inserted under the kept
                // group's ID only.
                cmd.ExecuteNonQuery();

                foreach(UserRight r in rights)
                {
                    cmd.CommandText = "insert into IS_GroupRights( Group_ID, RightsId, [Value] ) values( " + oldGroup.ID + ", " + r.ID + ", " + r.RightsValue + " )";
                    cmd.ExecuteNonQuery();
                }
                
                // update IS_ImageStoreGroups
                rights = new UserRightList();
                // Album rights go through the same load, merge with OR, delete and reinsert, keyed
                // by album id.
                this.LoadGroupAlbumRights(oldGroup);
                this.LoadGroupAlbumRights(newGroup);

                // add all album rights for the old group
                foreach (UserRight r in oldGroup.UserRights)
                    rights.Add(new UserRight(r.ID, r.RightsValue));

                // update any rights that have conflicts
                foreach (UserRight r in newGroup.UserRights)
                {
                    UserRight r2 = rights.GetById(r.ID);
                    if (r2 == null)
                    {
                        r2 = new UserRight(r.ID, r.RightsValue);
                        rights.Add(r2);
                    }
                    else
                        r2.RightsValue = r2.RightsValue | r.RightsValue;
                }

                // now write the in-memory rights to the database
                cmd.CommandText = "delete from IS_ImageStoreGroups where Group_id in( " + oldGroup.ID + "," + newGroup.ID + ")";
                cmd.ExecuteNonQuery();

                foreach (UserRight r in rights)
                {
                    cmd.CommandText = "insert into IS_ImageStoreGroups( Album_id, Group_id, Rights ) values( " + r.ID + ", " + oldGroup.ID + ", " + r.RightsValue + " )";
                    cmd.ExecuteNonQuery();
                }
                
                // update IS_Groups
                cmd.CommandText = "update IS_Groups set EPiID = " + newGroup.EPiID + " where Group_ID = " + oldGroup.ID;
                // The kept row takes the donor's EPiID while both rows still exist; the donor row
                // is removed at the end.
                cmd.ExecuteNonQuery();

                // move memberships of the duplicate group to the kept group
                cmd.Parameters.AddWithValue("@keptID", oldGroup.ID);
                cmd.Parameters.AddWithValue("@duplicateID", newGroup.ID);
                // Deleting first avoids a second membership row for a user already in the kept
                // group. Example: user 9 is in both groups, so its duplicate row is deleted; user
                // 10 is only in the duplicate group, so the update below moves it.
                cmd.CommandText = "delete from IS_UsersGroups where GroupID = @duplicateID and UserID in( select UserID from IS_UsersGroups where GroupID = @keptID )";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "update IS_UsersGroups set GroupID = @keptID where GroupID = @duplicateID";
                cmd.ExecuteNonQuery();
                // The same command object runs the remaining statements, so its parameters are
                // removed.
                cmd.Parameters.Clear();

                // delete duplicate group
                cmd.CommandText = "delete from IS_Groups where Group_ID = " + newGroup.ID;
                // The donor group row is removed last, after its rights and memberships have moved
                // to the kept ID.
                cmd.ExecuteNonQuery();
                
            }
            catch (Exception ex)
            {
                Log.Error("Exception updating group \"" + oldGroup.Name + "\":", ex);
                this.ErrorText = "Exception updating group \"" + oldGroup.Name + "\": " + ex.Message;
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
            }
        }

        /// <summary>
        /// Chooses the kept and donor rows exactly as FixDuplicateGroups does, from the first two
        /// users of the list. The kept oldUser takes newUser's EPiID. newUser's rights, album
        /// rights, data objects, orders and group memberships move to the kept ID, its sessions are
        /// deleted, and finally its IS_Users row is deleted.
        /// </summary>
        private void FixDuplicateUsers(UserList users)
        {
            User oldUser = (users[0].EPiID <= 0 ? users[0] : users[1]);
            User newUser = (users[0].EPiID <= 0 ? users[1] : users[0]);

            // The looked-up value can be -1 or 0, and whatever it is gets written to IS_Users
            // below.
            if (newUser.EPiID <= 0)
                newUser.EPiID = this.GetEPiUserID(newUser.Name);

            SqlConnection conn = this.IVConn;
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
 
            
            try
            {
                conn.Open();
                
                // update IS_UserRights
                this.LoadUserRights( oldUser );
                // Both loads replace the user's UserRights, so this merge has to complete before
                // LoadUserAlbumRights overwrites the property.
                this.LoadUserRights( newUser );

                // Same merge as for groups: one entry per right id, and values are ORed where both
                // users have the right.
                UserRightList rights = new UserRightList();
                // add all rights for the old user
                foreach (UserRight r in oldUser.UserRights)
                    rights.Add(new UserRight(r.ID, r.RightsValue));

                // update any rights that have conflicts
                foreach (UserRight r in newUser.UserRights)
                {
                    UserRight r2 = rights.GetById(r.ID);
                    if (r2 == null)
                    {
                        r2 = new UserRight(r.ID, r.RightsValue);
                        rights.Add(r2);
                    }
                    else
                        r2.RightsValue = r2.RightsValue | r.RightsValue;
                }

                // now write the in-memory rights to the database
                cmd.CommandText = "delete from IS_UserRights where User_ID in( " + oldUser.ID + "," + newUser.ID + ")";
                // Rights of both users are removed, and the merged set is written back under the
                // kept user's ID only.
                cmd.ExecuteNonQuery();

                foreach(UserRight r in rights)
                {
                    cmd.CommandText = "insert into IS_UserRights( User_ID, RightsId, [Value] ) values( " + oldUser.ID + ", " + r.ID + ", " + r.RightsValue + " )";
                    cmd.ExecuteNonQuery();
                }
                
                // update IS_ImageStoreUsers
                rights = new UserRightList();
                // Album rights go through the same load and OR merge, keyed by album id.
                this.LoadUserAlbumRights( oldUser );
                this.LoadUserAlbumRights( newUser );

                // add all album rights for the old user
                foreach (UserRight r in oldUser.UserRights)
                    rights.Add(new UserRight(r.ID, r.RightsValue));

                // update any rights that have conflicts
                foreach (UserRight r in newUser.UserRights)
                {
                    UserRight r2 = rights.GetById(r.ID);
                    if (r2 == null)
                    {
                        r2 = new UserRight(r.ID, r.RightsValue);
                        rights.Add(r2);
                    }
                    else
                        r2.RightsValue = r2.RightsValue | r.RightsValue;
                }

                // now write the in-memory rights to the database
                cmd.CommandText = "delete from IS_ImageStoreUsers where User_id in( " + oldUser.ID + "," + newUser.ID + ")";
                cmd.ExecuteNonQuery();

                foreach (UserRight r in rights)
                {
                    cmd.CommandText = "insert into IS_ImageStoreUsers( Album_id, User_id, Rights ) values( " + r.ID + ", " + oldUser.ID + ", " + r.RightsValue + " )";
                    cmd.ExecuteNonQuery();
                }

                // update old user account in IS_DataObjects
                cmd.CommandText = "update IS_DataObjects set User_id = " + oldUser.ID + " where User_id = " + newUser.ID;
                // Data objects and, a few statements later, orders of the donor are reassigned to
                // the kept ID.
                cmd.ExecuteNonQuery();
                
                // update old user account in IS_Users
                cmd.CommandText = "update IS_Users set EPiID = " + newUser.EPiID + " where User_ID = " + oldUser.ID;
                cmd.ExecuteNonQuery();

                // update old user account in IS_Orders
                cmd.CommandText = "update IS_Orders set UserId = " + oldUser.ID + " where UserId = " + newUser.ID;
                cmd.ExecuteNonQuery();

                // delete duplicate user from IS_UserSessions
                cmd.CommandText = "delete from IS_UserSessions where User_ID = " + newUser.ID;
                // Sessions of the donor are dropped instead of being moved to the kept user.
                cmd.ExecuteNonQuery(); 

                // move group memberships of the duplicate user to the kept user
                cmd.Parameters.AddWithValue("@keptID", oldUser.ID);
                cmd.Parameters.AddWithValue("@duplicateID", newUser.ID);
                // Same collision rule as for groups: a membership the kept user already has is
                // deleted for the donor, and the rest are re-pointed by the update.
                cmd.CommandText = "delete from IS_UsersGroups where UserID = @duplicateID and GroupID in( select GroupID from IS_UsersGroups where UserID = @keptID )";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "update IS_UsersGroups set UserID = @keptID where UserID = @duplicateID";
                cmd.ExecuteNonQuery();
                // Parameters are removed because the same command object runs the final delete.
                cmd.Parameters.Clear();

                // delete duplicate user
                cmd.CommandText = "delete from IS_Users where User_ID = " + newUser.ID;
                // The donor row is deleted only after every table that referenced its ID has been
                // handled.
                cmd.ExecuteNonQuery();
                
            }
            catch (Exception ex)
            {
                Log.Error("Exception updating user \"" + oldUser.Name + "\": ", ex);
                this.ErrorText = "Exception updating user \"" + oldUser.Name + "\": " + ex.Message;
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
            }
        }

        /// <summary>
        /// Replaces group.UserRights with the IS_GroupRights rows for group.ID, as pairs of
        /// RightsId and Value. The property is assigned only after all rows are read. On failure
        /// the previous value stays, and the error is reported.
        /// </summary>
        public void LoadGroupRights(User group)
        {
            string sql = "select RightsId, [Value] from IS_GroupRights where Group_ID = " + group.ID;
            
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            try
            {
                UserRightList rights = new UserRightList();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = sql;
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    rights.Add(new UserRight(reader.GetInt32(0), reader.GetInt32(1)));
                }
                group.UserRights = rights;
            }
            catch (Exception ex)
            {
                Log.Error("Exception getting group rights for \"" + group.Name + "\": ", ex);
                this.ErrorText = "Exception getting group rights for \"" + group.Name + "\": " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Same as LoadGroupRights, reading IS_UserRights for user.ID, with the same rule that a
        /// failure leaves the old UserRights in place.
        /// </summary>
        public void LoadUserRights( User user )
        {
            string sql = "select RightsId, [Value] from IS_UserRights where User_ID = " + user.ID;
            
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            try
            {
                UserRightList rights = new UserRightList();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = sql;
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    rights.Add(new UserRight(reader.GetInt32(0), reader.GetInt32(1)));
                }
                user.UserRights = rights;
            }
            catch (Exception ex)
            {
                Log.Error("Exception getting user rights for \"" + user.Name + "\": ", ex);
                this.ErrorText = "Exception getting user rights for \"" + user.Name + "\": " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Reads album id and Rights for user.ID from IS_ImageStoreUsers, reading Rights with
        /// GetByte, which requires a tinyint column. Unlike LoadUserRights, the assignment sits in
        /// finally. After a failure the user therefore gets the rows read so far, possibly an empty
        /// list, instead of keeping the old value.
        /// </summary>
        public void LoadUserAlbumRights( User user )
        {
            string sql = "select Album_id, Rights from IS_ImageStoreUsers where User_id = " + user.ID;
            
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            UserRightList rights = new UserRightList();
            try
            {
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = sql;
                conn.Open();
                reader = cmd.ExecuteReader();
                while( reader != null && reader.Read() )
                {
                    // A NULL Rights value makes GetByte throw, which ends the read at that row.
                    // The group variant maps NULL to 0 instead.
                    rights.Add( new UserRight( reader.GetInt32(0), reader.GetByte(1) ) );
                }
            }
            catch( Exception ex)
            {
                Log.Error( "Exception getting album-user rights for \"" + user.Name + "\": ", ex);
                this.ErrorText = "Exception getting album-user rights for \"" + user.Name + "\": " + ex.Message;
            }
            finally
            {
                if( reader != null )
                    reader.Close();
                conn.Close();
                user.UserRights = rights;
            }
        }

        /// <summary>
        /// Same as LoadUserAlbumRights for IS_ImageStoreGroups, including the assignment in
        /// finally, so a failure still replaces group.UserRights with the rows read so far.
        /// </summary>
        public void LoadGroupAlbumRights(User group)
        {
            string sql = "select Album_id, Rights from IS_ImageStoreGroups where Group_id = " + group.ID;

            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            UserRightList rights = new UserRightList();
            try
            {
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = sql;
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    // A NULL Rights value becomes 0; otherwise the byte value is used.
                    rights.Add(reader.IsDBNull(1) ? new UserRight(reader.GetInt32(0), 0) : new UserRight(reader.GetInt32(0), reader.GetByte(1)));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception getting album-group rights for \"" + group.Name + "\": ", ex);
                this.ErrorText = "Exception getting album-group rights for \"" + group.Name + "\": " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
                group.UserRights = rights;
            }
        }


        /// <summary>
        /// Does nothing when EPiID is already positive. The lookup result is stored on the object
        /// in every case, so a failed lookup leaves -1 when tblSID has no match or 0 when the query
        /// failed. Only a positive result is written to IS_Users.
        /// </summary>
        private void FixMissingEpiIDUser(User user)
        {
            if (user.EPiID <= 0)
            {
                user.EPiID = this.GetEPiUserID(user.Name);
                if (user.EPiID > 0)
                {
                    string sql = "update IS_Users set EPiID = " + user.EPiID + " where User_ID = " + user.ID;
                    SqlConnection conn = this.IVConn;
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception updating QuasaRo user: ", ex);
                        this.ErrorText = "Exception updating QuasaRo user: " + ex.Message;
                    }
                    finally
                    {
                        cmd.Dispose();
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as FixMissingEpiIDUser, using GetEPiGroupID and writing only a positive result
        /// to IS_Groups.
        /// </summary>
        private void FixMissingEpiIDGroup(User group)
        {
            if (group.EPiID <= 0)
            {
                group.EPiID = this.GetEPiGroupID(group.Name);
                if (group.EPiID > 0)
                {
                    string sql = "update IS_Groups set EPiID = " + group.EPiID + " where Group_ID = " + group.ID;
                    SqlConnection conn = this.IVConn;
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception updating QuasaRo group: ", ex);
                        this.ErrorText = "Exception updating QuasaRo group: " + ex.Message;
                    }
                    finally
                    {
                        cmd.Dispose();
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the tblSID pkID whose Name equals the user name and whose Type is 2, 4 or 9,
        /// reading only the first row. Returns -1 when no row matches and 0 when the query throws.
        /// The error is logged as a warning but not sent to the installer, and callers treat any
        /// value of 0 or below as missing.
        /// </summary>
        private int GetEPiUserID(string username)
        {
            string sql = "select pkID from tblSID where Name = " + SqlUtil.SqlQuote(username) + " AND Type IN (2,4,9)";

            SqlConnection conn = this.EPiConn;
            SqlDataReader reader = null;
            int pkID = 0;
            try
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = sql;
                reader = cmd.ExecuteReader();
                // Without ORDER BY, the server decides which row comes first when several rows
                // match.
                if (reader != null && reader.Read())
                {
                    pkID = reader.GetInt32(0);
                }
                else
                    pkID = -1;
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn("Error getting EPiUserId for username " + username, ex);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
            return pkID;
        }

        /// <summary>
        /// Same lookup as GetEPiUserID with Type 1, 5 or 8. It has the same results: -1 for no
        /// match, 0 for a failed query.
        /// </summary>
        private int GetEPiGroupID(string groupname)
        {
            string sql = "select pkID from tblSID where Name = " + SqlUtil.SqlQuote(groupname) + " AND Type IN (1,5,8)";

            SqlConnection conn = this.EPiConn;
            SqlDataReader reader = null;
            int pkID = 0;
            try
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = sql;
                reader = cmd.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    pkID = reader.GetInt32(0);
                }
                else
                    pkID = -1;
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn("Error getting epigroupid for groupname " + groupname, ex);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
            return pkID;
        }

        /// <summary>
        /// Checks that the QuasaRo connection string works and that IS_Albums can be queried. There
        /// is no catch block, so a connection failure or a missing table throws to the caller after
        /// finally closes the reader and connection.
        /// </summary>
        public void TestIVConnection()
        {
            
            SqlConnection conn = this.IVConn;
            SqlCommand cmd = conn.CreateCommand();
            SqlDataReader reader = null;
            try
            {
               cmd.CommandType = System.Data.CommandType.Text;
               cmd.CommandText = "select count(*) from IS_Albums";
               conn.Open();
               reader = cmd.ExecuteReader();
               if (reader != null && reader.Read())
               {
                   int unused;
                   unused = reader.GetInt32(0);
               }
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                cmd.Dispose();
                conn.Close();
            }
        }
        

        /// <summary>
        /// Same check against the EPiServer connection, using tblPage. Failures propagate to the
        /// caller.
        /// </summary>
        public void TestEPiConnection()
        {
            
            SqlConnection conn = this.EPiConn;
            SqlCommand cmd = conn.CreateCommand();
            SqlDataReader reader = null;
            try
            {
               cmd.CommandType = System.Data.CommandType.Text;
               cmd.CommandText = "select count(*) from tblPage";
               conn.Open();
               reader = cmd.ExecuteReader();
               if (reader != null && reader.Read())
               {
                   int unused = reader.GetInt32(0);
               }
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                cmd.Dispose();
                conn.Close();
            }
        }

        /// <summary>
        /// Runs ALTER TABLE with the table name and clause text exactly as given. Example: table
        /// IS_Orders and command DROP COLUMN UserId give ALTER TABLE IS_Orders DROP COLUMN UserId.
        /// Errors are logged and reported but not thrown, so the conversion methods go on to their
        /// next step.
        /// </summary>
        private void AlterTable(string table, string command)
        {
            SqlConnection conn = this.IVConn;
            string sql = "ALTER TABLE " + table + " " + command;
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = sql;
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Error("Error in AlterTable: ", ex);
                this.ErrorText = "Error in AlterTable: " + ex.Message;
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }

        }
        /// <summary>
        /// Joins the pieces as given. Example: table [IS_UsersGroups], setClause  [Username] =
        /// 'bob' and whereClause  [UserID] = 5 give UPDATE  [IS_UsersGroups] SET  [Username] =
        /// 'bob'WHERE  [UserID] = 5. Errors are logged and reported like AlterTable.
        /// </summary>
        private void Update(string table, string setClause, string whereClause)
        {
            SqlConnection conn = this.IVConn;
            string sql = "UPDATE  " + table + " SET " + setClause + "WHERE " + whereClause;
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = sql;
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Error("Error in Update: ", ex);
                this.ErrorText = "Error in Update: " + ex.Message;
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// True when IS_AlbumIdentityViewRights holds at least one row with a non-NULL Album_id,
        /// since count of a column skips NULLs. A failure, such as a missing table, is only logged
        /// as a warning and answers false.
        /// </summary>
        internal bool HasAnyViewRights()
        {
            string sql = "SELECT count(Album_id) FROM [IS_AlbumIdentityViewRights]";
            bool hasAnyRights = false;
            SqlConnection conn = this.IVConn;
            SqlDataReader reader = null;
            try
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = sql;
                reader = cmd.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    int count = reader.GetInt32(0);
                    if (count > 0)
                        hasAnyRights = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not read view rights", ex);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
            return hasAnyRights;
        }

        /// <summary>
        /// Picks the max-size entry with the largest MaxSize and uses its MaxSizeId. Example:
        /// entries (MaxSize 800, id 2) and (MaxSize 1600, id 3) give id 3. With no entries, or none
        /// with MaxSize above 0, the id stays 0.
        /// </summary>
        internal void SetViewRightsForGroup(string groupName)
        {
            AlbumViewRightsProvider provider = new AlbumViewRightsProvider(this.IVConnectionString);
            int maxSizeId = 0;
            int maxOriginalSizeId = 0;
            foreach (IS_ImageMaxSize size in provider.GetMaxSizes())
            {
                if (size.MaxSize > maxSizeId)
                {
                    maxSizeId = size.MaxSize;
                    maxOriginalSizeId = size.MaxSizeId;
                }
            }
            // The chosen id is passed for the named group together with IdentityType.GROUP and
            // 0x02.
            provider.SetRecursiveMaxSizeRightForIdentity(groupName, IdentityType.GROUP, (int?)maxOriginalSizeId, 0x02);
        }

        /// <summary>
        /// Replaces an integer ID column with a name column. The new column is added with default
        /// 'REPLACE'. Each key of sidDict then gets one UPDATE that writes its name where the old
        /// column equals the key, and the old column is dropped last. Rows whose old value is not a
        /// key keep 'REPLACE'. Each step runs through AlterTable or Update, so a failed step is
        /// reported and the next one still runs.
        /// </summary>
        public void ConvertTable(string table, string oldColumn, string newColumn, IDictionary<int, string> sidDict)
        {
            // add new column
            string sql = "ADD " + newColumn + " [nvarchar](255) NOT NULL DEFAULT 'REPLACE'";
            this.AlterTable(table, sql);

            // populate new column with usernames
            foreach (int userId in sidDict.Keys)
            {
                // Example: key 12 with name bob gives the set clause newColumn = bob as quoted by
                // SqlUtil.SqlQuote and the where clause oldColumn = 12.
                Update(table, string.Format(" {0} = {1}", newColumn, SqlUtil.SqlQuote(sidDict[userId])), string.Format(" {0} = {1}", oldColumn, userId));
            }

            // drop the old column
            sql = "DROP COLUMN " + oldColumn;
            // The old column is dropped only after every key is copied, because the updates match
            // on it.
            this.AlterTable(table, sql);
        }

        /// <summary>
        /// For tables whose primary key covers the old column. The constraint named pkName is
        /// dropped first, because SQL Server does not drop a column that a constraint still uses.
        /// pkDef is then run as ALTER TABLE clause text, such as an ADD CONSTRAINT over the new
        /// column.
        /// </summary>
        public void ConvertTable(string table, string oldColumn, string newColumn, IDictionary<int, string> sidDict, string pkName, string pkDef)
        {
            // drop the old pk constaint
            string sql = "DROP CONSTRAINT " + pkName;
            this.AlterTable(table, sql);


            // add new column
            ConvertTable(table, oldColumn, newColumn, sidDict);

            // create a new pk constraint 
            this.AlterTable(table, pkDef);
        }
        /// <summary>
        /// One sidDict fills both Username and Groupname, since GetQuasaRoSiDs collects user and
        /// group IDs into a single dictionary. A null name becomes an empty string, and apostrophes
        /// are doubled: a'b is written as 'a''b'. The new key needs every (Username, Groupname)
        /// pair to be unique after the fill, including rows still at 'REPLACE'. If that fails,
        /// AlterTable only logs it.
        /// </summary>
        public void ConvertIsUserGroups(IDictionary<int, string> sidDict)
        {
            // drop the old pk constaint
            string sql = "DROP CONSTRAINT [PK_UsersGroups]";
            // The key over UserID and GroupID has to go before those columns can be dropped below.
            this.AlterTable("IS_UsersGroups", sql);
            
            // add new columns
            sql = "ADD [Username] [nvarchar](255) NOT NULL DEFAULT 'REPLACE'";
            // Both new columns start at 'REPLACE' on every row, and rows whose ID is not a key of
            // sidDict keep it.
            this.AlterTable("IS_UsersGroups", sql);
            sql = "ADD [Groupname] [nvarchar](255) NOT NULL DEFAULT 'REPLACE'";
            this.AlterTable("IS_UsersGroups", sql);

            // populate new column with names
            foreach (int userId in sidDict.Keys)
            {
                // Each key is applied to UserID here and to GroupID in the next loop. Example: key
                // 7 named editors sets Username where UserID = 7 and Groupname where GroupID = 7.
                // A key that matches neither column changes no rows.
                Update("[IS_UsersGroups]", " [Username] = '" + (sidDict[userId] ?? string.Empty).Replace("'", "''") + "'", " [UserID] = " + userId);
            }
            foreach (int userId in sidDict.Keys)
            {
                Update("[IS_UsersGroups]", " [Groupname] = '" + (sidDict[userId] ?? string.Empty).Replace("'", "''") + "'", " [GroupID] = " + userId);
            }

            // drop the old columns
            sql = "DROP COLUMN [UserID]";
            // The ID columns are dropped only after both fills, since the fills match on them.
            this.AlterTable("[IS_UsersGroups]", sql);
            sql = "DROP COLUMN [GroupID]";
            this.AlterTable("[IS_UsersGroups]", sql);

            // create a new pk constraint 
            sql = "WITH NOCHECK ADD CONSTRAINT [PK_UsersGroups] PRIMARY KEY  NONCLUSTERED ([Username], [Groupname]) ON [PRIMARY]";
            // The new key is non-clustered and covers the two name columns.
            this.AlterTable( "[IS_UsersGroups]", sql);
        }

        /// <summary>
        /// One UNION query returns the name of each listed table that exists as a user table and
        /// still has its old ID column. IS_UsersGroups appears only when both GroupId and UserId
        /// remain. A converted or missing table returns no row. On failure the error is reported
        /// and the names read so far are returned.
        /// </summary>
        public IList<string> GetUnconvertedIVTables()
        {
            List<string> tables = new List<string>();
             SqlConnection conn = this.IVConn;
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"
                SELECT 'IS_DataObjects' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_DataObjects]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_DataObjects]') AND name = 'User_id')
                UNION
                SELECT 'IS_GroupRights' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_GroupRights]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_GroupRights]') AND name = 'Group_id')
                UNION
                SELECT 'IS_ImageStoreGroups' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_ImageStoreGroups]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_ImageStoreGroups]') AND name = 'Group_id')
                UNION
                SELECT 'IS_ImageStoreUsers' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_ImageStoreUsers]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_ImageStoreUsers]') AND name = 'User_id')
                UNION
                SELECT 'IS_Orders' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_Orders]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_Orders]') AND name = 'UserId')
                UNION
                SELECT 'IS_UserRights' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_UserRights]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_UserRights]') AND name = 'User_id')
                UNION
                SELECT 'IS_UsersGroups' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_UsersGroups]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_UsersGroups]') AND name = 'GroupId')
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_UsersGroups]') AND name = 'UserId')
                UNION
                SELECT 'IS_UserSessions' WHERE 
                exists (SELECT 'x' FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[IS_UserSessions]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                AND
                exists (SELECT 'x' FROM syscolumns WHERE id = object_id(N'[dbo].[IS_UserSessions]') AND name = 'User_id')";
            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    tables.Add(reader.GetString(0));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetUnconvertedIVTables: ", ex);
                this.ErrorText = "Error in GetUnconvertedIVTables: " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            return tables;
        }

        /// <summary>
        /// Builds one query that unions the distinct ID values of each named table, using the same
        /// ID columns GetUnconvertedIVTables checks. Example: IS_Orders and IS_UserRights give
        /// select distinct(userId) from IS_Orders UNION select distinct(user_id) from
        /// IS_UserRights. UNION also removes values repeated across tables, so each ID is added
        /// once, with a null name for GetSidTranslation to fill.
        /// </summary>
        public IDictionary<int, string> GetQuasaRoSiDs(IList<string> tables)
        {
            Dictionary<int, string> ivids = new Dictionary<int, string>();
            SqlConnection conn = this.IVConn;
            StringBuilder select = new StringBuilder();
            foreach (string table in tables)
            {
                if (select.Length > 0)
                    select.Append(" UNION ");
                switch (table)
                {
                    case @"IS_DataObjects":
                        select.Append("select distinct(user_id) from IS_DataObjects");
                        break;
                    case @"IS_GroupRights":
                        select.Append("select distinct(group_id) from IS_GroupRights");
                        break;
                    case @"IS_ImageStoreGroups":
                        select.Append("select distinct(group_id) from IS_ImageStoreGroups");
                        break;
                    case @"IS_ImageStoreUsers":
                        select.Append("select distinct(user_id) from IS_ImageStoreUsers");
                        break;
                    case @"IS_Orders":
                        select.Append("select distinct(userId) from IS_Orders");
                        break;
                    case @"IS_UserRights":
                        select.Append("select distinct(user_id) from IS_UserRights");
                        break;
                    case @"IS_UserSessions":
                        select.Append("select distinct(user_id) from IS_UserSessions");
                        break;
                    case @"IS_UsersGroups":
                        // IS_UsersGroups contributes both its groupId and its userId values to the
                        // same result set.
                        select.Append("select distinct(groupId) from IS_UsersGroups UNION select distinct(userId) from IS_UsersGroups");
                        break;
                }
            }
            // With no recognised table names there is nothing to query, and an empty dictionary is
            // returned.
            if (select.Length == 0)
                return ivids;
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = select.ToString();
            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    // Reading stops at the first failure, and the IDs added so far are returned
                    // after the error is reported.
                    ivids.Add(reader.GetInt32(0), null);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetQuasaRoSIDs: ", ex);
                this.ErrorText = "Error in GetQuasaRoSIDs: " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            return ivids;
        }

        /// <summary>
        /// Fills the names into the given dictionary in place and returns that same object. All
        /// keys go into one IN list: keys 5 and 12 give where pkID in (5,12). Keys with no tblSID
        /// row keep their null name; ConvertIsUserGroups turns that into an empty string, and
        /// ConvertTable passes it to SqlUtil.SqlQuote.
        /// </summary>
        public IDictionary<int,string> GetSidTranslation( IDictionary<int,string> sidDict)
        {
            // An empty dictionary would produce in (), which SQL Server rejects, so the method
            // returns at once.
            if (sidDict.Count == 0)
                return sidDict;
            StringBuilder keys = new StringBuilder();
            foreach (int key in sidDict.Keys)
            {
                if (keys.Length > 0)
                    keys.Append(",");
                keys.Append(key.ToString());
            }

            SqlConnection conn = this.EPiConn;
            string sql = "select pkID, Name from tblSID where pkID in (" + keys + ")";
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = sql;
            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                while( reader != null && reader.Read())
                {
                    int pkID = reader.GetInt32(0);
                    string name = reader.GetString(1);
                    // The indexer replaces the null placeholder, and pkID is always one of the
                    // requested keys because of the IN filter.
                    sidDict[pkID] = name;
                }
            }
            catch( Exception ex)
            {
                Log.Error("Error in GetSIDTranslation : ", ex);
                this.ErrorText = "Error in GetSIDTranslation : " + ex.Message;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            return sidDict;
        }




    }
}

/*
 * Checks that the QuasaRo and EPiServer databases can be reached, repoints matching EPiServer
 * property types at the current add-on assembly, and then rewrites each table still awaiting
 * conversion so that stored numeric user and group ids become names. The table list and the
 * id-to-name map are loaded lazily and cached per instance, and loading the map also loads the
 * table list. The per-table work all goes through ConvertTable, which passes the shared map to a
 * DataFactory routine. ConvertDatabase is the entry point and returns a report of ids that had no
 * translation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Beldavia.Data;
using Beldavia.Installation;
using EPiServer.Installation;
using RsDFactory = EPiServer.Installation.DataFactory;
using System.Reflection;

namespace QuasaRo.Installation.Classes
{
    /// <summary>
    /// Converts stored user and group identifiers in the QuasaRo database into names and
    /// repoints custom property types in the EPiServer database at the current add-on assembly.
    /// </summary>
    class ConversionUtil
    {
        /// <summary>
        /// Cached id-to-name map; stays null until SidDict is first read.
        /// </summary>
        IDictionary<Int32, String> _sidDict;

        IList<string> _tables;

        public ConversionUtil(QuasaRoInstallation installer)
        {
        }

        /// <summary>
        /// The first read collects the ids used in Tables (which loads Tables too), then swaps in
        /// their translations; the result is reused for the rest of the instance's life.
        /// </summary>
        private IDictionary<Int32, String> SidDict
        {
            get
            {
                if (_sidDict == null)
                {
                    _sidDict = DataFactory.Instance.GetQuasaRoSiDs(Tables);
                    // Must follow the line above, since the translation is looked up from the ids
                    // just collected.
                    _sidDict = DataFactory.Instance.GetSidTranslation(_sidDict);
                }
                return _sidDict;
            }
        }

        /// <summary>
        /// Names of tables that still need converting, fetched once and then reused.
        /// </summary>
        private IList<string> Tables
        {
            get
            {
                if (_tables == null)
                    _tables = DataFactory.Instance.GetUnconvertedIVTables();

                return _tables;
            }
        }

        /// <summary>
        /// Returns an empty string when no tables need converting or every id has a name;
        /// connection problems throw instead.
        /// </summary>
        public string ConvertDatabase()
        {
            var sb = new StringBuilder();
            if (DataFactory.Instance.IVConn == null)
                throw new Exception("No connection configured for QuasaRo : " + DataFactory.Instance.IVConnectionString);

            try
            {
                DataFactory.Instance.TestIVConnection();
            }
            catch (Exception ex)
            {
                // A failed test is not fatal on its own: it only aborts when the database does not
                // exist at all.
                Log.Warn("Test IV connection failed. Perhaps this is a new database.", ex);
                if(!MicrosoftSqlServerUtil.DatabaseExists(DataFactory.Instance.IVConnectionString))
                    throw new Exception("Can't connect to QuasaRo : " + ex.Message);
            }

            if (DataFactory.Instance.EPiConn == null)
                throw new Exception("No connection configured for EPiServer : " + DataFactory.Instance.EPiConnectionString);

            try
            {
                DataFactory.Instance.TestEPiConnection();
            }
            catch (Exception ex)
            {
                Log.Warn("Test EPiServer connection failed", ex);
                throw new Exception("Can't connect to EPiServer : " + ex.Message);
            }

            // Runs before the table check, so property types are updated even when there are no
            // tables to convert.
            UpdateEPiServerPropertyTypes();

            if (Tables.Count <= 0)
                return "";

            // ToList builds the list of untranslated ids before the loop below writes to SidDict,
            // because changing the dictionary while enumerating its keys would throw.
            var sidsWithNulls = SidDict.Keys.Select(sid => new {sid, username = SidDict[sid]})
                .Where(i => String.IsNullOrEmpty(i.username))
                .Select(i => i.sid)
                .ToList();
            var first = true;
            foreach (var s in sidsWithNulls)
            {
                // Falls back to the id's decimal text as its name, so id 42 becomes "42".
                SidDict[s] = s.ToString();
                // The prefix is written once and later ids get a comma, so ids 42 and 7 produce
                // "No translation available for SIDs: 42, 7".
                if (first)
                {
                    first = false;
                    sb.Append("No translation available for SIDs: ");
                }
                else
                {
                    sb.Append(", ");
                }
                sb.Append(s.ToString());
            }

            // An unknown table name throws from ConvertTable and stops the tables after it.
            foreach (var t in Tables)
            {
                ConvertTable(t);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Picks the id column and the name column for each known table; for tables whose primary
        /// key includes the name column, it also passes the key's name and the SQL that adds that
        /// key again.
        /// </summary>
        private void ConvertTable(String table)
        {
            var ivConnection = DataFactory.Instance.IVConn;
            switch (table)
            {
                case "IS_DataObjects":
                    DataFactory.Instance.ConvertTable("[dbo].[IS_DataObjects]", "[User_id]", "[Username]", SidDict);
                    break;
                    
                case "IS_GroupRights":
                    DataFactory.Instance.ConvertTable("[dbo].[IS_GroupRights]", "[Group_id]", "[Groupname]",
                                      SidDict, "[PK_IS_GroupRights]", "WITH NOCHECK ADD CONSTRAINT [PK_IS_GroupRights] PRIMARY KEY CLUSTERED ([Groupname],[RightsId]) ON [PRIMARY]");
                    break;

                case "IS_ImageStoreGroups":
                    DataFactory.Instance.ConvertTable("[dbo].[IS_ImageStoreGroups]", "[Group_id]", "[Groupname]",
                                      SidDict, "[PK_ImageStoreGroups]", "WITH NOCHECK ADD CONSTRAINT [PK_ImageStoreGroups] PRIMARY KEY CLUSTERED ([Album_id],[Groupname]) ON [PRIMARY]");
                    break;

                case "IS_ImageStoreUsers":
                    DataFactory.Instance.ConvertTable("[dbo].[IS_ImageStoreUsers]", "[User_id]", "[Username]",
                                      SidDict, "[PK_ImageStoreUsers]", "WITH NOCHECK ADD CONSTRAINT [PK_ImageStoreUsers] PRIMARY KEY CLUSTERED ([Album_id],[Username])ON [PRIMARY]");
                    break;

                case "IS_Orders":
                    DataFactory.Instance.ConvertTable("[dbo].[IS_Orders]", "[UserId]", "[Username]", SidDict);
                    break;

                case "IS_UserRights":
                    DataFactory.Instance.ConvertTable("[dbo].[IS_UserRights]", "[User_ID]", "[Username]",
                                      SidDict, "PK_IS_UserRights", "WITH NOCHECK ADD CONSTRAINT [PK_IS_UserRights] PRIMARY KEY CLUSTERED ([Username],[RightsId]) ON [PRIMARY]");
                    break;

                case "IS_UserSessions":
                    DataFactory.Instance.ConvertTable("[dbo].[IS_UserSessions]", "[User_ID]", "[Username]",
                                      SidDict, "PK_IS_UserSessions", "WITH NOCHECK ADD CONSTRAINT [PK_IS_UserSessions] PRIMARY KEY  CLUSTERED ([Username],[SessionID])ON [PRIMARY]");
                    break;

                case "IS_UsersGroups":
                    // This table goes through its own DataFactory routine rather than the generic
                    // column conversion.
                    DataFactory.Instance.ConvertIsUserGroups(SidDict);
                    break;

                default:
                    throw new Exception("Conversion impossible for table "+table);
            }
        }

        /// <summary>
        /// Every property type whose assembly name starts with "QuasaRo" or "ImageStoreNET" is
        /// pointed at the current add-on assembly. Types with no assembly name are skipped.
        /// </summary>
        private static void UpdateEPiServerPropertyTypes()
        {
            // The EPiServer-side factory is given the connection string before it runs any query.
            RsDFactory.Instance.EPiConnectionString = DataFactory.Instance.EPiConnectionString;
            var currentIVAssemblyName = DataFactory.Instance.QuasaRoEPiServerDll;
            Log.Info("IVAssemblyName = " + currentIVAssemblyName);
            var propertyTypes = RsDFactory.Instance.GetPropertyTypes();
            var addPropertyTypes = new List<PropertyType>();
            foreach (var t in propertyTypes)
            {
                if (t.AssemblyName == null)
                    continue;
                if (!t.AssemblyName.StartsWith("QuasaRo") &&
                    !t.AssemblyName.StartsWith("ImageStoreNET"))
                    continue;

                // The type is changed in place, and that changed object is what gets saved below.
                t.AssemblyName = currentIVAssemblyName;
                Log.Info("Add property Name= " + t.Name + ", AssemblyName = " + t.AssemblyName);
                addPropertyTypes.Add(t);
            }
            if (addPropertyTypes.Count > 0)
            {
                foreach (var p in addPropertyTypes)
                {
                    Log.Info("Update property Name= " + p.Name + ", AssemblyName = " + p.AssemblyName);
                    // Saves each matched type with its own update call.
                    RsDFactory.Instance.UpdatePropertyType(p);
                }
            }
        }
    }
}

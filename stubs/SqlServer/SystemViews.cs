// Stands in for Microsoft SQL Server: the catalog views (sysobjects, sys.*, INFORMATION_SCHEMA.*) over SQLite's schema.
namespace QuasaRo.Stubs.SqlServer
{
    public static class SystemViews
    {
        const string Tables = "(SELECT rowid + 1000 AS id, name AS full_name, type AS stype, "
            + "CASE WHEN instr(name, '.') > 0 THEN substr(name, instr(name, '.') + 1) ELSE name END AS short_name, "
            + "CASE WHEN instr(name, '.') > 0 THEN substr(name, 1, instr(name, '.') - 1) ELSE 'dbo' END AS schema_name "
            + "FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_%' ESCAPE '\\')";

        public static void Create(Engine e)
        {
            var views = new[]
            {
                "CREATE TEMP VIEW IF NOT EXISTS \"sysobjects\" AS SELECT id, full_name AS name, CASE stype WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, "
                    + "CASE stype WHEN 'table' THEN 'U' ELSE 'V' END AS type, 1 AS uid FROM " + Tables,
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.schemas\" AS SELECT 1 AS schema_id, 'dbo' AS name, 1 AS principal_id UNION ALL SELECT 4, 'sys', 4 UNION ALL SELECT 3, 'INFORMATION_SCHEMA', 3 "
                    + "UNION ALL SELECT rowid + 5, name, 1 FROM main.__schemas",
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.objects\" AS SELECT t.id AS object_id, t.short_name AS name, s.schema_id, CASE t.stype WHEN 'table' THEN 'U' ELSE 'V' END AS type, "
                    + "CASE t.stype WHEN 'table' THEN 'USER_TABLE' ELSE 'VIEW' END AS type_desc, 0 AS is_ms_shipped FROM " + Tables + " t JOIN \"sys.schemas\" s ON s.name = t.schema_name COLLATE NOCASE",
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.tables\" AS SELECT * FROM \"sys.objects\" WHERE type = 'U'",
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.views\" AS SELECT * FROM \"sys.objects\" WHERE type = 'V'",
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.columns\" AS SELECT t.id AS object_id, p.name AS name, p.cid + 1 AS column_id, CASE p.\"notnull\" WHEN 1 THEN 0 ELSE 1 END AS is_nullable, "
                    + "0 AS is_identity, p.type AS type_name FROM " + Tables + " t, pragma_table_info(t.full_name) p",
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.indexes\" AS SELECT t.id AS object_id, CASE WHEN instr(il.name, t.full_name || '.') = 1 THEN substr(il.name, length(t.full_name) + 2) ELSE il.name END AS name, "
                    + "il.seq + 1 AS index_id, il.\"unique\" AS is_unique, CASE il.origin WHEN 'pk' THEN 1 ELSE 0 END AS is_primary_key, 2 AS type FROM " + Tables + " t, pragma_index_list(t.full_name) il",
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.key_constraints\" AS SELECT name, object_id AS parent_object_id, CASE WHEN origin = 'pk' OR name LIKE 'PK\\_%' ESCAPE '\\' THEN 'PK' ELSE 'UQ' END AS type "
                    + "FROM (SELECT t.id AS object_id, il.origin, CASE WHEN instr(il.name, t.full_name || '.') = 1 THEN substr(il.name, length(t.full_name) + 2) ELSE il.name END AS name "
                    + "FROM " + Tables + " t, pragma_index_list(t.full_name) il) WHERE origin IN ('pk', 'u') OR name LIKE 'PK\\_%' ESCAPE '\\' OR name LIKE 'UQ\\_%' ESCAPE '\\'",
                "CREATE TEMP VIEW IF NOT EXISTS \"sys.databases\" AS SELECT 1 AS database_id, 'master' AS name UNION ALL SELECT 5, @__db_name_placeholder",
                "CREATE TEMP VIEW IF NOT EXISTS \"INFORMATION_SCHEMA.TABLES\" AS SELECT 'db' AS TABLE_CATALOG, schema_name AS TABLE_SCHEMA, short_name AS TABLE_NAME, "
                    + "CASE stype WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM " + Tables,
                "CREATE TEMP VIEW IF NOT EXISTS \"INFORMATION_SCHEMA.COLUMNS\" AS SELECT 'db' AS TABLE_CATALOG, t.schema_name AS TABLE_SCHEMA, t.short_name AS TABLE_NAME, p.name AS COLUMN_NAME, "
                    + "p.cid + 1 AS ORDINAL_POSITION, CASE p.\"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, p.type AS DATA_TYPE FROM " + Tables + " t, pragma_table_info(t.full_name) p",
            };
            foreach (var v in views)
                if (!v.Contains("@__db_name_placeholder")) e.Exec(v);
                else e.Exec(v.Replace("@__db_name_placeholder", Engine.SqlLit(e.DatabaseName)));
        }
    }
}

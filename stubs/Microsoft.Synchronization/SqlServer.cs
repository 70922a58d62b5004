// Stand-in für Microsoft Sync Framework 2.1 (Microsoft.Synchronization.Data und
// Microsoft.Synchronization.Data.SqlServer): nur die Typen und Member, die DatenbankReplikation
// aufruft. Bereitgestellte Bereiche werden je Verbindung (Datenquelle und Datenbank) im Speicher
// vermerkt, nicht in der Datenbank.
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Microsoft.Synchronization.Data
{
    public enum DbSyncCreationOption
    {
        CreateOrUseExisting
    }

    public class DbSyncTableDescription
    {
        public DbSyncTableDescription(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; private set; }
    }

    public class DbSyncScopeDescription
    {
        public DbSyncScopeDescription(string scopeName)
        {
            ScopeName = scopeName;
            Tables = new List<DbSyncTableDescription>();
        }

        public string ScopeName { get; private set; }
        public List<DbSyncTableDescription> Tables { get; private set; }
    }
}

namespace Microsoft.Synchronization.Data.SqlServer
{
    public static class SqlSyncDescriptionBuilder
    {
        /// <summary>
        /// The connection is ignored here; the real builder reads the table's columns from the
        /// database through it, while this stub keeps only the name.
        /// </summary>
        public static DbSyncTableDescription GetDescriptionForTable(string tableName, SqlConnection connection)
        {
            return new DbSyncTableDescription(tableName);
        }

        public static DbSyncScopeDescription GetDescriptionForScope(string scopeName, SqlConnection connection)
        {
            return new DbSyncScopeDescription(scopeName);
        }
    }

    public class SqlSyncProvider : SyncProvider
    {
        private readonly SqlConnection _Verbindung;

        /// <summary>
        /// scopeName is ignored in this stub.
        /// </summary>
        public SqlSyncProvider(string scopeName, SqlConnection connection)
        {
            _Verbindung = connection;
        }

        internal override SqlConnection Verbindung
        {
            get { return _Verbindung; }
        }
    }

    public class SqlSyncScopeProvisioning
    {
        // Bereitgestellte Bereiche: "Datenquelle|Datenbank|Bereich"
        internal static readonly HashSet<string> Bereiche = new HashSet<string>();

        private readonly SqlConnection _Verbindung;
        private readonly DbSyncScopeDescription _Beschreibung;

        public SqlSyncScopeProvisioning(SqlConnection connection, DbSyncScopeDescription scopeDescription)
        {
            _Verbindung = connection;
            _Beschreibung = scopeDescription;
        }

        public int CommandTimeout { get; set; }

        /// <summary>
        /// Empty body: the option has no effect here, while the real class keeps it for Apply.
        /// </summary>
        public void SetCreateTableDefault(DbSyncCreationOption option)
        {
        }

        public bool ScopeExists(string scopeName)
        {
            lock (Bereiche)
            {
                return Bereiche.Contains(Schluessel(_Verbindung, scopeName));
            }
        }

        public void Apply()
        {
            lock (Bereiche)
            {
                Bereiche.Add(Schluessel(_Verbindung, _Beschreibung.ScopeName));
            }
        }

        internal static string Schluessel(SqlConnection verbindung, string scopeName)
        {
            return verbindung.DataSource + "|" + verbindung.Database + "|" + scopeName;
        }
    }

    public class SqlSyncScopeDeprovisioning
    {
        private readonly SqlConnection _Verbindung;

        public SqlSyncScopeDeprovisioning(SqlConnection connection)
        {
            _Verbindung = connection;
        }

        public void DeprovisionScope(string scopeName)
        {
            SyncOrchestrator.Verbinden(_Verbindung);
            lock (SqlSyncScopeProvisioning.Bereiche)
            {
                SqlSyncScopeProvisioning.Bereiche.Remove(SqlSyncScopeProvisioning.Schluessel(_Verbindung, scopeName));
            }
        }
    }
}

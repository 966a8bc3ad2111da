// Stand-in for the host program's data layer. These classes keep what they are given and open
// no database; nothing in the rule machine library calls more of them.
namespace TORLATIX.Data
{
    public class ConnectionInfo
    {
        public ConnectionInfo(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }
    }

    public enum WCSchemaType
    {
    }

    public class BulkDeleteSettings
    {
    }

    public class DataConnector
    {
        public static string MetaResourcePath { get; set; }
        public static string SchemaResourcePath { get; set; }

        public DataConnector(ConnectionInfo connection)
        {
            Connection = connection;
        }

        public DataConnector(DataConnector parent, string schema, bool shared)
        {
            Connection = parent.Connection;
            Schema = schema;
        }

        public ConnectionInfo Connection { get; private set; }
        public string Schema { get; private set; }
    }
}

namespace TORLATIX.ValvaRia.Data
{
    using TORLATIX.Data;

    public static class ValvaRiaDatabaseLib
    {
        public static ConnectionInfo StringConnection(string connectionString, out WCSchemaType schemaType, out BulkDeleteSettings bulkDeleteSettings)
        {
            schemaType = default(WCSchemaType);
            bulkDeleteSettings = new BulkDeleteSettings();
            return new ConnectionInfo(connectionString);
        }
    }
}

namespace TORLATIX.ValvaRia.Database
{
    using TORLATIX.Data;

    public class SystemDatabase
    {
        public SystemDatabase(DataConnector connector, bool readOnly)
        {
            Connector = connector;
        }

        public DataConnector Connector { get; private set; }
    }
}

namespace TalveNor
{
    /// <summary>
    /// Makes helpers that share one connection string and the provider set on the factory.
    /// </summary>
    public class DbHelperFactory
    {
        public IAdoNetProviderFactory Provider { get; set; }
        public string ConnectionString { get; }

        public DbHelperFactory(string connectionString) { ConnectionString = connectionString; }

        public DbHelper CreateDbHelper(string commandText)
        {
            return new DbHelper { DbProvider = Provider, ConnectionString = ConnectionString, CommandText = commandText };
        }
    }
}

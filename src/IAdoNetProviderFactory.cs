using System.Data;

namespace TalveNor
{
    /// <summary>
    /// What a database provider supplies to DbHelper: its connections and parameters, and the
    /// chance to adjust each parameter and the command text before a command runs.
    /// </summary>
    public interface IAdoNetProviderFactory
    {
        IDbConnection CreateConnection(string connectionString);
        IDbDataParameter CreateParameter();
        IDbDataParameter OnSetParamter(IDbDataParameter parameter);
        string OnSetText(string cmdText);
    }
}

/*
 * Holds command text and a parameter list on a helper and runs them on a fresh connection for each
 * execution, through whichever provider DbProvider holds at that moment. T is the concrete helper
 * type, so AddParam and chained extension calls keep returning that type. Just before the command
 * runs, the provider may rewrite the text and each parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TalveNor
{
    /// <summary>
    /// Provider-neutral command helper: collects the command text and parameters, and runs them
    /// through whatever DbProvider is set at the time the command executes.
    /// </summary>
    public abstract class DbHelper<T> where T : DbHelper<T>
    {
        /// <summary>
        /// This is read only at execution, so it must be set before ExecuteNonQuery or
        /// ExecuteScalar; if it is null, Execute throws NullReferenceException.
        /// </summary>
        public IAdoNetProviderFactory DbProvider { get; set; }
        public string ConnectionString { get; set; }
        public string CommandText { get; set; }
        /// <summary>
        /// Callers read results back by index, so the order of additions matters.
        /// </summary>
        public List<IDbDataParameter> Parameters { get; } = new List<IDbDataParameter>();

        public T AddParam(IDbDataParameter parameter)
        {
            Parameters.Add(parameter);
            return (T)this;
        }

        public int ExecuteNonQuery()
        {
            return Execute(command => command.ExecuteNonQuery());
        }

        public object ExecuteScalar()
        {
            return Execute(command => command.ExecuteScalar());
        }

        private TResult Execute<TResult>(Func<IDbCommand, TResult> run)
        {
            using (IDbConnection connection = DbProvider.CreateConnection(ConnectionString))
            using (IDbCommand command = connection.CreateCommand())
            {
                // The text and parameters pass through the provider on every execution, so
                // changing the provider between runs changes what is sent.
                command.CommandText = DbProvider.OnSetText(CommandText);
                foreach (IDbDataParameter parameter in Parameters)
                {
                    command.Parameters.Add(DbProvider.OnSetParamter(parameter));
                }
                // The connection opens only after the command is fully prepared. The using blocks
                // dispose the command and the connection even if run throws.
                connection.Open();
                return run(command);
            }
        }
    }

    /// <summary>
    /// This closes the generic pattern so that callers can write DbHelper without a type argument.
    /// </summary>
    public class DbHelper : DbHelper<DbHelper>
    {
    }
}

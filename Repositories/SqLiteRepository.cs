/*
 * Runs SQL against a SQLite file through Dapper, opening a fresh connection for every call. The
 * constructor registers type handlers that store DateTime as Unix seconds and GUIDs as text.
 * GetConnection resolves the configured path before each query or command.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;

namespace Mint.Hardware.CashRecycler.CpiBNR.Repositories
{
    public class SqLiteRepository : ISqLiteRepository
    {
        private readonly string _databasePath;

        public SqLiteRepository(string databasePath)
        {
            _databasePath = databasePath;

            // Handlers go into Dapper's static SqlMapper, so they apply process-wide, and every
            // new repository repeats the registration.
            SqlMapper.AddTypeHandler(new DateTimeTypeHandler());
            SqlMapper.AddTypeHandler(new GuidTypeHandler());
            SqlMapper.AddTypeHandler(new GuidNullTypeHandler());

            // Removing the built-in type maps makes Dapper route parameters of these types through
            // the handlers above.
            SqlMapper.RemoveTypeMap(typeof(DateTime));
            SqlMapper.RemoveTypeMap(typeof(Guid));
            SqlMapper.RemoveTypeMap(typeof(Guid?));
        }

        private SQLiteConnection GetConnection()
        {
            try
            {
                var databasePath = _databasePath;
                
                if (string.IsNullOrEmpty(databasePath))
                {
                    throw new Exception("Database path cannot be null or empty.");
                }

                // A bare file name such as "cash.db" is resolved against AppContext.BaseDirectory;
                // any path with a directory part is used as given.
                if (string.IsNullOrWhiteSpace(Path.GetDirectoryName(databasePath)))
                {
                    return new SQLiteConnection($"Data Source=\"{Path.Combine(AppContext.BaseDirectory, databasePath)}\"");
                }
                else
                {
                    return new SQLiteConnection($"Data Source=\"{databasePath}\"");
                }
            }
            catch (Exception ex)
            {
                // The empty-path check above also lands here, so callers always see this wrapped
                // message. Open errors surface later, at OpenAsync.
                throw new Exception("Can't access database. Database connection string is empty.\r\n " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        #region Async Methods


        public async Task<TModel> GetOneAsync<TModel>(string query, object parameters = null)
        {
            // Each call owns its connection and disposes it afterwards, so no connection or
            // transaction spans calls.
            using (var connection = GetConnection())
            {
                await connection.OpenAsync();

                // Returns default(TModel), such as null for a class, when no row matches.
                return await connection.QueryFirstOrDefaultAsync<TModel>(query, parameters);
            }
        }
        public async Task<IEnumerable<TModel>> GetManyAsync<TModel>(string query,
            object parameters = null)
        {
            using (var connection = GetConnection())
            {
                await connection.OpenAsync();

                // QueryAsync buffers by default, so the sequence stays readable after disposal.
                return await connection.QueryAsync<TModel>(query, parameters);
            }
        }
        public async Task<int> ExecuteNonQueryAsync(string query, object parameters = null)
        {
            using (var connection = GetConnection())
            {
                await connection.OpenAsync();

                return await connection.ExecuteAsync(query, parameters);
            }
        }

        #endregion
    }
}

/*
 * Abstracts the async SQL calls the data controllers make: each takes SQL text plus an optional
 * object whose properties supply the named parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mint.Hardware.CashRecycler.CpiBNR.Repositories
{
    public interface ISqLiteRepository
    {
        Task<TModel> GetOneAsync<TModel>(string query, object parameters = null);
        Task<IEnumerable<TModel>> GetManyAsync<TModel>(string query, object parameters = null);
        Task<int> ExecuteNonQueryAsync(string query, object parameters = null);
    }
}

/*
 * Generic contract for fetching, searching, inserting, updating and deleting entities of T, one at
 * a time or as lists.
 */
using System.Collections.Generic;
using Z.Core.Enums;

namespace Z.Core.Data
{
    public interface IRepository<T>
    {
        T GetById(object id);
        List<T> Search(object entity);

        T Insert(T entity);
        List<T> InsertRange(List<T> entities);

        T Update(T entity);
        List<T> UpdateRange(List<T> entities);

        bool Delete(T entity);
        bool DeleteRange(List<T> entities);
    }
}

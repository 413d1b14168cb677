// Stand-in for nopCommerce (Nop.Data): entities are kept in memory instead of a database.
using Nop.Core;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity);
        Task InsertAsync(IList<TEntity> entities);
        Task UpdateAsync(IList<TEntity> entities);
        Task DeleteAsync(TEntity entity);
    }

    public class Repository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _entities = new();
        private int _lastId;

        public IQueryable<TEntity> Table
        {
            get
            {
                lock (_entities)
                    return _entities.ToList().AsQueryable();
            }
        }

        public Task<TEntity> GetByIdAsync(int? id) => Task.FromResult(Table.FirstOrDefault(e => e.Id == id));

        public Task InsertAsync(TEntity entity) => InsertAsync(new List<TEntity> { entity });

        public Task InsertAsync(IList<TEntity> entities)
        {
            lock (_entities)
                foreach (var entity in entities)
                {
                    entity.Id = ++_lastId;
                    _entities.Add(entity);
                }

            return Task.CompletedTask;
        }

        //entities are held by reference, so an update is already stored
        public Task UpdateAsync(IList<TEntity> entities) => Task.CompletedTask;

        /// <summary>
        /// Removes the entity from the list; nopCommerce instead marks soft-deletable entities such
        /// as Customer as Deleted and keeps them.
        /// </summary>
        public Task DeleteAsync(TEntity entity)
        {
            lock (_entities)
                _entities.Remove(entity);

            return Task.CompletedTask;
        }
    }

    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) => Task.FromResult(source.ToList());
    }
}

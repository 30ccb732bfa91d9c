// Stand-in for nopCommerce's Nop.Data library: repositories over in-memory tables instead of a database,
// and the migration attribute that plugins put on their schema migrations.
using System.Collections;
using System.Linq.Expressions;
using FluentMigrator;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using Nop.Core;
using Nop.Core.Events;
using Nop.Services.Events;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>The in-memory database: one table per entity type; plugin tables exist once a migration creates them</summary>
    public class NopDataStore
    {
        private readonly Dictionary<string, IList> _tables = new();
        private readonly Dictionary<string, int> _lastIds = new();

        public List<TEntity> Table<TEntity>() where TEntity : BaseEntity
        {
            lock (_tables)
            {
                var name = typeof(TEntity).Name;
                if (!_tables.TryGetValue(name, out var table))
                {
                    if (typeof(TEntity).Namespace?.StartsWith("Nop.") != true)
                        throw new InvalidOperationException($"Table '{name}' does not exist");
                    _tables[name] = table = new List<TEntity>();
                }

                return (List<TEntity>)table;
            }
        }

        /// <summary>A new identity value: never one that a deleted row had</summary>
        public int NextId<TEntity>() where TEntity : BaseEntity
        {
            var table = Table<TEntity>();
            lock (_tables)
            {
                var id = Math.Max(_lastIds.GetValueOrDefault(typeof(TEntity).Name), table.Count == 0 ? 0 : table.Max(item => item.Id)) + 1;
                return _lastIds[typeof(TEntity).Name] = id;
            }
        }

        public bool HasTable(string name)
        {
            lock (_tables)
                return _tables.ContainsKey(name);
        }

        /// <summary>Applies a plugin's migrations: each Create.Table makes its table, each Delete.Table drops it</summary>
        public void ApplyMigrations(System.Reflection.Assembly assembly, bool up)
        {
            foreach (var type in assembly.GetTypes().Where(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract))
            {
                var migration = (IMigration)Activator.CreateInstance(type);
                var context = new MigrationContext(null, null, null);
                if (up)
                    migration.GetUpExpressions(context);
                else
                    migration.GetDownExpressions(context);

                lock (_tables)
                {
                    // Only Create.Table and Delete.Table take effect in this stub, and a created
                    // table is an empty list of the entity class with the table's name. Other
                    // expressions, such as columns or indexes, are collected and then dropped,
                    // whereas FluentMigrator runs each one against the database.
                    foreach (var expression in context.Expressions)
                    {
                        if (expression is CreateTableExpression create)
                        {
                            var entityType = assembly.GetTypes().FirstOrDefault(t => t.Name == create.TableName && typeof(BaseEntity).IsAssignableFrom(t))
                                ?? throw new InvalidOperationException($"No entity for table '{create.TableName}'");
                            _tables[create.TableName] = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entityType));
                        }
                        else if (expression is DeleteTableExpression delete)
                            _tables.Remove(delete.TableName);
                    }
                }
            }
        }
    }

    public class EntityRepository<TEntity>(NopDataStore dataStore, IEventPublisher eventPublisher) : IRepository<TEntity>
        where TEntity : BaseEntity
    {
        private List<TEntity> List => dataStore.Table<TEntity>();

        /// <summary>
        /// Copies the row list but not the entities, so a queried entity is the stored object
        /// itself. Changing its properties changes the stored row even without UpdateAsync. In
        /// nopCommerce, each query reads fresh objects from the database.
        /// </summary>
        private List<TEntity> Snapshot()
        {
            lock (List)
                return [.. List];
        }

        public IQueryable<TEntity> Table => Snapshot().AsQueryable();

        public Task<TEntity> GetByIdAsync(int? id) => Task.FromResult(Snapshot().FirstOrDefault(entity => entity.Id == id));

        public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null) =>
            Task.FromResult<IList<TEntity>>((func?.Invoke(Table) ?? Table).ToList());

        public Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue) =>
            Task.FromResult<IPagedList<TEntity>>(new PagedList<TEntity>((func?.Invoke(Table) ?? Table).ToList(), pageIndex, pageSize));

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            entity.Id = dataStore.NextId<TEntity>();
            lock (List)
                List.Add(entity);

            if (publishEvent)
                await eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            lock (List)
            {
                var index = List.FindIndex(item => item.Id == entity.Id);
                // An Id with no row throws in this stub. nopCommerce's repository hands the update
                // to the database without checking that the row exists.
                if (index < 0)
                    throw new InvalidOperationException($"{typeof(TEntity).Name} #{entity.Id} not found");
                List[index] = entity;
            }

            if (publishEvent)
                await eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            lock (List)
                List.RemoveAll(item => item.Id == entity.Id);

            if (publishEvent)
                await eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var match = predicate.Compile();
            lock (List)
                return Task.FromResult(List.RemoveAll(item => match(item)));
        }
    }

    public static class AsyncIQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        Installation
    }

    public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
        : MigrationAttribute(DateTime.Parse(dateTime, System.Globalization.CultureInfo.InvariantCulture).Ticks, description)
    {
        public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;
    }
}

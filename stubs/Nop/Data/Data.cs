// Stand-in for nopCommerce (Nop.Data.*): the repository contract, the async LINQ helpers, the entity builder,
// the table-creation extension and the migration attribute the plug-in's data classes use. Not nopCommerce's code.
using System.Globalization;
using System.Linq.Expressions;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
    }

    /// <summary>Async forms of LINQ calls over a repository's Table.</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source,
            Expression<Func<TSource, bool>> predicate = null)
        {
            return Task.FromResult(predicate == null ? source.FirstOrDefault() : source.FirstOrDefault(predicate));
        }

        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
        {
            return Task.FromResult(source.ToList());
        }
    }
}

namespace Nop.Data.Mapping
{
    /// <summary>Maps entity types to table names and (type, property) pairs to column names.</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }
}

namespace Nop.Data.Mapping.Builders
{
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A FluentMigrator migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff").</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }
}

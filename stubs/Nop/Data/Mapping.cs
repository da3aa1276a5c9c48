// Stand-in for nopCommerce (Nop.Data): entity-to-table mapping shared by the table creation and the repository.
// Not nopCommerce's code.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names from the registered <see cref="INameCompatibility"/> implementations.</summary>
    public static class NameCompatibilityManager
    {
        private static readonly List<INameCompatibility> _compatibilities = new();

        /// <summary>Registers every INameCompatibility implementation found in the assembly.</summary>
        public static void AddFromAssembly(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            {
                lock (_compatibilities)
                {
                    if (_compatibilities.All(c => c.GetType() != type))
                        _compatibilities.Add((INameCompatibility)Activator.CreateInstance(type));
                }
            }
        }

        public static string GetTableName(Type type)
        {
            lock (_compatibilities)
            {
                return _compatibilities.Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(name => name != null) ?? type.Name;
            }
        }

        public static string GetColumnName(Type type, string propertyName)
        {
            lock (_compatibilities)
            {
                return _compatibilities.Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(name => name != null)
                    ?? propertyName;
            }
        }
    }

    /// <summary>The columns of an entity: Id, then its public settable properties of simple types.</summary>
    public static class EntityColumns
    {
        private static readonly Type[] _simpleTypes =
        {
            typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(decimal), typeof(double), typeof(string),
            typeof(Guid), typeof(DateTime), typeof(DateTimeOffset), typeof(byte[])
        };

        public static IReadOnlyList<PropertyInfo> Of(Type entityType) => entityType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && _simpleTypes.Contains(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
            .OrderBy(p => p.Name == nameof(BaseEntity.Id) ? 0 : 1)
            .ToList();
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table unless it exists: an Id identity key, the columns the entity's
        /// NopEntityBuilder maps, then its other simple properties with their default types.
        /// </summary>
        public static void CreateTableIfNotExists<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var tableName = NameCompatibilityManager.GetTableName(type);
            if (migration.Schema.Table(tableName).Exists())
                return;

            var table = (CreateTableExpressionBuilder)migration.Create.Table(tableName);
            table.WithColumn(NameCompatibilityManager.GetColumnName(type, nameof(BaseEntity.Id))).AsInt32().PrimaryKey().Identity();

            var builderType = type.Assembly.GetTypes()
                .FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t));
            if (builderType != null)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

            var mapped = table.Expression.Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var property in EntityColumns.Of(type))
            {
                var columnName = NameCompatibilityManager.GetColumnName(type, property.Name);
                if (mapped.Contains(columnName))
                    continue;

                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(columnName);
                var typed = propertyType switch
                {
                    _ when propertyType == typeof(int) => column.AsInt32(),
                    _ when propertyType == typeof(long) => column.AsInt64(),
                    _ when propertyType == typeof(short) => column.AsInt16(),
                    _ when propertyType == typeof(byte) => column.AsByte(),
                    _ when propertyType == typeof(bool) => column.AsBoolean(),
                    _ when propertyType == typeof(decimal) => column.AsDecimal(18, 4),
                    _ when propertyType == typeof(double) => column.AsDouble(),
                    _ when propertyType == typeof(Guid) => column.AsGuid(),
                    _ when propertyType == typeof(DateTime) => column.AsDateTime2(),
                    _ when propertyType == typeof(DateTimeOffset) => column.AsDateTimeOffset(),
                    _ when propertyType == typeof(byte[]) => column.AsBinary(int.MaxValue),
                    _ => column.AsString(int.MaxValue)
                };
                if (property.PropertyType == typeof(string) || property.PropertyType == typeof(byte[])
                    || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}

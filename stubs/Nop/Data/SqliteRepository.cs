// Stand-in for nopCommerce's data layer (Nop.Data): IRepository<T> over a SQLite file, and the migration manager
// that runs a plug-in's FluentMigrator migrations on that file. Not nopCommerce's code.
using System.Data.Common;
using System.Reflection;
using FluentMigrator.Runner;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>Where the database is: a Microsoft.Data.Sqlite connection string ("Data Source=App_Data/nop.db").</summary>
public class DataSettings
{
    public string ConnectionString { get; set; }
}

/// <summary>
/// Rows of TEntity in the table INameCompatibility names (else the type's name), one column per mapped property
/// (see EntityColumns); Table reads all rows and queries them in memory.
/// </summary>
public class SqliteRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity, new()
{
    private static readonly MethodInfo _getFieldValue = typeof(DbDataReader).GetMethod(nameof(DbDataReader.GetFieldValue));

    private readonly DataSettings _dataSettings;
    private readonly string _tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
    private List<(PropertyInfo Property, string Column)> _columns;

    public SqliteRepository(DataSettings dataSettings) => _dataSettings = dataSettings;

    /// <summary>
    /// Unlike nopCommerce, where Table is a LINQ to DB query translated to SQL, every filter and
    /// FirstOrDefaultAsync here runs over rows that have all been loaded by this getter.
    /// </summary>
    public IQueryable<TEntity> Table
    {
        get
        {
            using var connection = Open();
            var columns = Columns(connection);
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM \"{_tableName}\"";
            using var reader = command.ExecuteReader();
            var rows = new List<TEntity>();
            while (reader.Read())
                rows.Add(ReadRow(reader, columns));

            return rows.AsQueryable();
        }
    }

    /// <summary>
    /// publishEvent is ignored in this stub, so no entity-inserted event reaches IConsumer
    /// handlers, unlike nopCommerce, which publishes one when it is true.
    /// </summary>
    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        var columns = Columns(connection).Where(c => c.Property.Name != nameof(BaseEntity.Id)).ToList();
        command.CommandText = $"INSERT INTO \"{_tableName}\" ({string.Join(", ", columns.Select(c => $"\"{c.Column}\""))}) " +
            $"VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))}); SELECT last_insert_rowid();";
        AddParameters(command, entity, columns);
        entity.Id = Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// publishEvent is ignored here; nopCommerce publishes an entity-updated event when it is true.
    /// </summary>
    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var connection = Open();
        await UpdateAsync(connection, entity);
    }

    /// <summary>
    /// As with the single-entity overload, no update events are published for the list, unlike
    /// nopCommerce.
    /// </summary>
    public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);
        await using var connection = Open();
        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var entity in entities)
            await UpdateAsync(connection, entity);
        await transaction.CommitAsync();
    }

    private async Task UpdateAsync(SqliteConnection connection, TEntity entity)
    {
        await using var command = connection.CreateCommand();
        var columns = Columns(connection).Where(c => c.Property.Name != nameof(BaseEntity.Id)).ToList();
        var idColumn = NameCompatibilityManager.GetColumnName(typeof(TEntity), nameof(BaseEntity.Id));
        command.CommandText = $"UPDATE \"{_tableName}\" SET {string.Join(", ", columns.Select((c, i) => $"\"{c.Column}\" = @p{i}"))} " +
            $"WHERE \"{idColumn}\" = @id";
        AddParameters(command, entity, columns);
        command.Parameters.AddWithValue("@id", entity.Id);
        await command.ExecuteNonQueryAsync();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_dataSettings.ConnectionString);
        connection.Open();
        return connection;
    }

    /// <summary>The entity's mapped properties that the table has a column for.</summary>
    private List<(PropertyInfo Property, string Column)> Columns(SqliteConnection connection)
    {
        if (_columns != null)
            return _columns;

        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM pragma_table_info(@table)";
            command.Parameters.AddWithValue("@table", _tableName);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                existing.Add(reader.GetString(0));
        }

        return _columns = EntityColumns.Of(typeof(TEntity))
            .Select(p => (Property: p, Column: NameCompatibilityManager.GetColumnName(typeof(TEntity), p.Name)))
            .Where(c => existing.Contains(c.Column))
            .ToList();
    }

    private static TEntity ReadRow(SqliteDataReader reader, List<(PropertyInfo Property, string Column)> columns)
    {
        var entity = new TEntity();
        foreach (var (property, column) in columns)
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal))
                continue;

            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(entity, _getFieldValue.MakeGenericMethod(type).Invoke(reader, new object[] { ordinal }));
        }

        return entity;
    }

    private static void AddParameters(SqliteCommand command, TEntity entity, List<(PropertyInfo Property, string Column)> columns)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            var value = columns[i].Property.GetValue(entity);
            command.Parameters.AddWithValue("@p" + i, value is Guid guid ? guid.ToString() : value ?? DBNull.Value);
        }
    }
}

/// <summary>Runs the FluentMigrator migrations of an assembly (its [NopMigration] classes) up on the database.</summary>
public class MigrationManager
{
    private readonly DataSettings _dataSettings;

    public MigrationManager(DataSettings dataSettings) => _dataSettings = dataSettings;

    /// <summary>
    /// Runs every migration found in the assembly whatever its NopMigration TargetMigrationProcess,
    /// unlike nopCommerce's MigrationManager, which filters migrations by process type.
    /// </summary>
    public void ApplyUpMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateUp());

    /// <summary>Rolls back the assembly's applied migrations (a plug-in's uninstall).</summary>
    public void ApplyDownMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateDown(0));

    private void Run(Assembly assembly, Action<IMigrationRunner> migrate)
    {
        using var provider = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(_dataSettings.ConnectionString).ScanIn(assembly).For.Migrations())
            .BuildServiceProvider(false);
        using var scope = provider.CreateScope();
        migrate(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
    }
}

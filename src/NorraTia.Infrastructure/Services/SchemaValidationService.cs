/*
 * Loads every column name the database reports into a case-insensitive set of schema.table.column
 * keys. It then checks each column-mapped property of each table-mapped, non-JSON entity type
 * against that set. Only missing columns are reported; extra columns, column types and nullability
 * are not compared.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Compares the EF Core model of the tenant database with the columns the database really has
/// (SQL Server INFORMATION_SCHEMA) and lists every mapped property whose column is missing.
/// </summary>
public class SchemaValidationService
{
    private readonly TenantDbContext _dbContext;

    public SchemaValidationService(TenantDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<SchemaMismatch>> ValidateSchemaAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _dbContext.Database.SqlQueryRaw<SchemaColumnRow>(
                "SELECT TABLE_SCHEMA AS [TableSchema], TABLE_NAME AS [TableName], COLUMN_NAME AS [ColumnName] FROM INFORMATION_SCHEMA.COLUMNS")
            .ToListAsync(cancellationToken);
        // Keys look like dbo.Layouts.Name, and OrdinalIgnoreCase lets DBO.layouts.name match it.
        var columns = rows.Select(r => $"{r.TableSchema}.{r.TableName}.{r.ColumnName}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // SQL Server's default schema stands in when the model names none.
        var defaultSchema = _dbContext.Model.GetDefaultSchema() ?? "dbo";

        var mismatches = new List<SchemaMismatch>();
        foreach (var entityType in _dbContext.Model.GetEntityTypes().Where(t => !t.IsMappedToJson()))
        {
            var table = entityType.GetTableName();
            // Entity types not mapped to a table have no columns to check.
            if (table is null) continue;
            var schema = entityType.GetSchema() ?? defaultSchema;
            // The store object takes the entity's own schema, possibly null, as EF identifies the
            // table that way; only the lookup key uses the fallback schema.
            var storeObject = StoreObjectIdentifier.Table(table, entityType.GetSchema());
            foreach (var property in entityType.GetProperties())
            {
                // Null when the property has no column in this table, and such a property is
                // skipped.
                var column = property.GetColumnName(storeObject);
                if (column is not null && !columns.Contains($"{schema}.{table}.{column}"))
                {
                    mismatches.Add(new SchemaMismatch(entityType.ClrType.Name, property.Name, $"Column {schema}.{table}.{column} is missing"));
                }
            }
        }

        return mismatches;
    }
}

/// <summary>A mapped property whose database column is missing.</summary>
public record SchemaMismatch(string EntityType, string PropertyName, string Issue);

/// <summary>
/// Property names equal the column aliases in the query, which is how SqlQueryRaw maps the rows.
/// </summary>
internal record SchemaColumnRow(string TableSchema, string TableName, string ColumnName);

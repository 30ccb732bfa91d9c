/*
 * Creates the TaxTransactionLog table when the plugin is installed; because the class is an
 * auto-reversing migration, FluentMigrator derives the reverse step, dropping the table, from this
 * Up method without a separate Down.
 */
using FluentMigrator;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Tax.TaxJar.Data;

/// <summary>
/// Represents the schema of the plugin: the TaxJar request log table
/// </summary>
[NopMigration("2026/01/01 00:00:00", "Tax.TaxJar base schema", MigrationProcessType.Installation)]
public class SchemaMigration : AutoReversingMigration
{
    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        // Column names come from the entity's properties through nameof, so entity and table stay
        // in step; the three text columns are unbounded, and only the two message columns accept
        // null.
        Create.Table(nameof(TaxTransactionLog))
            .WithColumn(nameof(TaxTransactionLog.Id)).AsInt32().PrimaryKey().Identity()
            .WithColumn(nameof(TaxTransactionLog.RequestTypeId)).AsInt32().NotNullable()
            .WithColumn(nameof(TaxTransactionLog.StatusCode)).AsInt32().NotNullable()
            .WithColumn(nameof(TaxTransactionLog.Url)).AsString(int.MaxValue).NotNullable()
            .WithColumn(nameof(TaxTransactionLog.RequestMessage)).AsString(int.MaxValue).Nullable()
            .WithColumn(nameof(TaxTransactionLog.ResponseMessage)).AsString(int.MaxValue).Nullable()
            .WithColumn(nameof(TaxTransactionLog.CustomerId)).AsInt32().NotNullable()
            .WithColumn(nameof(TaxTransactionLog.CreatedDateUtc)).AsDateTime2().NotNullable();
    }
}

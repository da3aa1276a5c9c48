/*
 * Creates the database table for the KlarnaTransaction entity and six ascending non-clustered
 * indexes on it, as a FluentMigrator migration that nopCommerce runs whatever the process type. Up
 * creates the table only if it is missing, then adds each index only if it is absent, so running
 * Up again changes nothing. Down drops the whole table.
 */
using FluentMigrator;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Data;

/// <summary>Creates the ZENDATRA_KlarnaTransaction table and indexes.</summary>
[NopMigration("2026/11/19 14:37:52:4183697", "MelveVo.KlarnaCheckout base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Shared by every index step and by Down, so a rename must change all of them together.
    /// </summary>
    private const string TableName = "ZENDATRA_KlarnaTransaction";

    public override void Up()
    {
        this.CreateTableIfNotExists<KlarnaTransaction>();

        // Each existence check lets a rerun or a partly applied Up go on without failing on an
        // index that already exists.
        if (!Schema.Table(TableName).Index("IX_ZENDATRA_KlarnaTx_OrderGuid").Exists())
            Create.Index("IX_ZENDATRA_KlarnaTx_OrderGuid").OnTable(TableName)
                .OnColumn(nameof(KlarnaTransaction.OrderGuid)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(TableName).Index("IX_ZENDATRA_KlarnaTx_SessionId").Exists())
            Create.Index("IX_ZENDATRA_KlarnaTx_SessionId").OnTable(TableName)
                .OnColumn(nameof(KlarnaTransaction.SessionId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(TableName).Index("IX_ZENDATRA_KlarnaTx_KlarnaOrderId").Exists())
            Create.Index("IX_ZENDATRA_KlarnaTx_KlarnaOrderId").OnTable(TableName)
                .OnColumn(nameof(KlarnaTransaction.KlarnaOrderId)).Ascending().WithOptions().NonClustered();

        // Because OrderGuid is the first column, this index can also serve lookups by OrderGuid
        // alone, as well as by OrderGuid and ModeId together.
        if (!Schema.Table(TableName).Index("IX_ZENDATRA_KlarnaTx_OrderGuid_Operation").Exists())
            Create.Index("IX_ZENDATRA_KlarnaTx_OrderGuid_Operation").OnTable(TableName)
                .OnColumn(nameof(KlarnaTransaction.OrderGuid)).Ascending()
                .OnColumn(nameof(KlarnaTransaction.ModeId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(TableName).Index("IX_ZENDATRA_KlarnaTx_OrderId_Operation").Exists())
            Create.Index("IX_ZENDATRA_KlarnaTx_OrderId_Operation").OnTable(TableName)
                .OnColumn(nameof(KlarnaTransaction.OrderId)).Ascending()
                .OnColumn(nameof(KlarnaTransaction.ModeId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(TableName).Index("IX_ZENDATRA_KlarnaTx_CreatedOnUtc").Exists())
            Create.Index("IX_ZENDATRA_KlarnaTx_CreatedOnUtc").OnTable(TableName)
                .OnColumn(nameof(KlarnaTransaction.CreatedOnUtc)).Ascending().WithOptions().NonClustered();
    }

    public override void Down()
    {
        // Dropping the table removes its indexes too, so no separate index deletes are needed. The
        // check makes Down do nothing when the table is already gone.
        if (Schema.Table(TableName).Exists())
            Delete.Table(TableName);
    }
}

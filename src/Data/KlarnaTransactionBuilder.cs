/*
 * Defines the database table for the Klarna transaction entity. MapEntity receives a
 * FluentMigrator create-table builder and chains one column definition after another, each giving
 * a type, a size limit and, where set, whether the column accepts null. The columns are split
 * across several statements on the same builder, and together they add every mapped property of
 * the entity. A maintainer adding a property to the entity needs a matching column here, with a
 * size large enough for the stored values.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Data;

/// <summary>
/// Maps the KlarnaTransaction entity to its database table
/// </summary>
public class KlarnaTransactionBuilder : NopEntityBuilder<KlarnaTransaction>
{
    #region Methods

    /// <summary>
    /// Maps the entity properties to the database table columns
    /// </summary>
    /// <param name="table">Table creation expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Keys and ids are plain 32-bit integers and OrderGuid is a GUID. The Klarna-side
        // identifiers are length-limited strings: KlarnaOrderId takes up to 100 characters and
        // AuthorizationToken up to 255, and both may be null.
        table
            .WithColumn(nameof(KlarnaTransaction.StoreId))
            .AsInt32()
            .WithColumn(nameof(KlarnaTransaction.CustomerId))
            .AsInt32()
            .WithColumn(nameof(KlarnaTransaction.OrderGuid))
            .AsGuid()
            .WithColumn(nameof(KlarnaTransaction.OrderId))
            .AsInt32()
            .WithColumn(nameof(KlarnaTransaction.KlarnaOrderId))
            .AsString(100)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.StatusId))
            .AsInt32()
            .WithColumn(nameof(KlarnaTransaction.AuthorizationByCustomerId))
            .AsInt32()
            .WithColumn(nameof(KlarnaTransaction.IsTest))
            .AsBoolean()
            .WithColumn(nameof(KlarnaTransaction.CaptureByCustomerId))
            .AsInt32()
            .WithColumn(nameof(KlarnaTransaction.AuthorizationToken))
            .AsString(255)
            .Nullable();

        // AsString(int.MaxValue) asks the provider for its largest text type, so whole order JSON
        // payloads are stored without truncation. CallbackSecret is explicitly NotNullable and
        // limited to 64 characters, so every insert must supply one within that length.
        table
            .WithColumn(nameof(KlarnaTransaction.OrderJson))
            .AsString(int.MaxValue)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.CompletedOrderJson))
            .AsString(int.MaxValue)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.KlarnaReservation))
            .AsString(255)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.RedirectUrl))
            .AsString(2000)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.CallbackSecret))
            .AsString(64)
            .NotNullable();

        // PurchaseCountry is sized to 2 characters and CurrencyCode to 3, fitting codes such as
        // "SE" and "SEK". Both are explicitly NotNullable, so a row cannot be saved without them.
        table
            .WithColumn(nameof(KlarnaTransaction.Email))
            .AsString(255)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.CaptureId))
            .AsString(255)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.PaymentMethod))
            .AsString(50)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.BillingPostalCode))
            .AsString(20)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.ShippingPostalCode))
            .AsString(20)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.PaymentMethodType))
            .AsString(60)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.PurchaseCountry))
            .AsString(2)
            .NotNullable()
            .WithColumn(nameof(KlarnaTransaction.CurrencyCode))
            .AsString(3)
            .NotNullable()
            .WithColumn(nameof(KlarnaTransaction.Locale))
            .AsString(10)
            .Nullable();

        // CurrencyRate keeps 8 decimal places within 18 digits, so 0.09123456 fits exactly.
        // OrderTotal keeps only 4 decimal places, so 1234.56789 cannot be stored exactly and is
        // subject to the provider's rounding.
        table
            .WithColumn(nameof(KlarnaTransaction.CreatedOnUtc))
            .AsDateTime2()
            .WithColumn(nameof(KlarnaTransaction.UpdatedOnUtc))
            .AsDateTime2()
            .WithColumn(nameof(KlarnaTransaction.CurrencyRate))
            .AsDecimal(18, 8)
            .WithColumn(nameof(KlarnaTransaction.OrderTotal))
            .AsDecimal(18, 4)
            .WithColumn(nameof(KlarnaTransaction.OrderNumber))
            .AsString(64)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.AdditionalCheckboxesTrace))
            .AsInt32();

        // Raw authorization and capture request and response JSON is kept as unbounded nullable
        // text alongside the Klarna authorization id.
        table
            .WithColumn(nameof(KlarnaTransaction.AuthorizationRequestJson))
            .AsString(int.MaxValue)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.AuthorizationResponseJson))
            .AsString(int.MaxValue)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.CaptureResponseJson))
            .AsString(int.MaxValue)
            .Nullable()
            .WithColumn(nameof(KlarnaTransaction.KlarnaAuthorizationId))
            .AsString(255)
            .Nullable();

        // FullyCapturedAt and LastCaptureAt are 64-bit integer columns rather than date columns,
        // so the entity's values for them must fit in a long.
        table
            .WithColumn(nameof(KlarnaTransaction.FullyCapturedAt))
            .AsInt64()
            .WithColumn(nameof(KlarnaTransaction.LastCaptureAt))
            .AsInt64()
            .WithColumn(nameof(KlarnaTransaction.OrderApproved))
            .AsBoolean()
            .WithColumn(nameof(KlarnaTransaction.Attempts))
            .AsInt32()
            .WithColumn(nameof(KlarnaTransaction.Note))
            .AsString(1000)
            .Nullable();
    }

    #endregion
}

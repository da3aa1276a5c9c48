using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Data;

/// <summary>
/// Maps the KlarnaTransaction entity to the table the schema migration creates and indexes
/// </summary>
public class NameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(KlarnaTransaction), "ZENDATRA_KlarnaTransaction" }
    };

    public Dictionary<(Type, string), string> ColumnName => new();
}

// Stand-in for nopCommerce (Nop.Services.Payments, Nop.Services.Plugins): the payment requests and results,
// the plug-in base class and descriptor, and the order's custom values (Nop.Core.Domain.Payments). Not nopCommerce's code.
using System.Collections;
using System.Xml.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Services.Payments
{
    /// <summary>
    /// Only NotSupported is declared in this stub, unlike nopCommerce, whose RecurringPaymentType
    /// also has Manual (10) and Automatic (15).
    /// </summary>
    public enum RecurringPaymentType
    {
        NotSupported = 0
    }

    /// <summary>
    /// This stub has only Standard and Redirection, while nopCommerce's PaymentMethodType also
    /// declares Unknown (0) and Button (20).
    /// </summary>
    public enum PaymentMethodType
    {
        Standard = 10,
        Redirection = 15
    }

    /// <summary>Errors collected by a payment operation; a result is a success when it holds none.</summary>
    public abstract class PaymentResultBase
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public Order InitialOrder { get; set; }
    }

    public class ProcessPaymentResult : PaymentResultBase
    {
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResultBase
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResultBase
    {
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>Named values shown with an order, kept as XML in Order.CustomValuesXml.</summary>
    public class CustomValues : IEnumerable<CustomValue>
    {
        private readonly List<CustomValue> _values = new();

        public string this[string name]
        {
            get => _values.FirstOrDefault(v => v.Name == name)?.Value;
            set
            {
                _values.RemoveAll(v => v.Name == name);
                _values.Add(new CustomValue { Name = name, Value = value, DisplayToCustomer = true });
            }
        }

        public void FillByXml(string customValuesXml, bool displayToCustomerOnly)
        {
            _values.Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;

            foreach (var element in XElement.Parse(customValuesXml).Elements("item"))
            {
                var value = new CustomValue
                {
                    Name = (string)element.Element("key"),
                    Value = (string)element.Element("value"),
                    DisplayToCustomer = (bool?)element.Element("displayToCustomer") ?? true
                };
                if (!displayToCustomerOnly || value.DisplayToCustomer)
                    _values.Add(value);
            }
        }

        public string SerializeToXml()
        {
            if (_values.Count == 0)
                return null;

            return new XElement("DictionarySerializer", _values.Select(v => new XElement("item",
                new XElement("key", v.Name), new XElement("value", v.Value),
                new XElement("displayToCustomer", v.DisplayToCustomer)))).ToString(SaveOptions.DisableFormatting);
        }

        public IEnumerator<CustomValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CustomValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool DisplayToCustomer { get; set; }
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

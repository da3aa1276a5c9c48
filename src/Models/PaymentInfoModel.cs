using System.Collections.Generic;
using System.Linq;

using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;

using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Models
{
    public record PaymentInfoModel : BaseNopModel
    {
        public PaymentInfoModel()
        {
            Warnings = new List<string>();
            Categories = new List<KlarnaWidgetCategory>();
        }

        public IList<string> Warnings { get; set; }

        public string RedirectionTip { get; set; }

        /// <summary>
        /// Enable a sandbox/test-environment
        /// </summary>
        public bool TestMode { get; set; }

        /// <summary>
        /// Klarna payment widget flow is displayed on the checkout
        /// </summary>
        public bool IsWidget { get; set; }

        /// <summary>
        /// Client token which is sent to the Klarna JS SDK
        /// </summary>
        public string ClientToken { get; set; }

        /// <summary>
        /// Payment categories available for the widget
        /// </summary>
        public IList<KlarnaWidgetCategory> Categories { get; set; }

        /// <summary>
        /// Authorization data passed on from the widget submit flow, as JSON.
        /// </summary>
        public string AuthorizeDataJson { get; set; }

        /// <summary>
        /// The client fingerprinting.
        /// </summary>
        public string Fingerprint { get; set; }

        /// <summary>
        /// Indicates that the order has already been authorized.
        /// </summary>
        public bool AlreadyAuthorized { get; set; }

        /// <summary>
        /// URL to save the authorization token.
        /// </summary>
        public string SaveAuthorizationUrl { get; set; }

        /// <summary>
        /// Klarna SDK JavaScript URL.
        /// </summary>
        public string SdkUrl { get; set; }

        /// <summary>
        /// Indicates that view component is used by some other checkout plugins.
        /// </summary>
        public bool ExternalCheckoutPlugin { get; set; }
    }
}

/*
 * Carries warnings plus a return link URL and text for an error view. The warnings list starts
 * empty rather than null.
 */
using System.Collections.Generic;

using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Models
{
    public record ErrorMessageModel : BaseNopModel
    {
        public ErrorMessageModel()
        {
            Warnings = new List<string>();
        }

        public IList<string> Warnings { get; set; }
        public string ReturnUrl { get; set; }
        public string ReturnText { get; set; }
    }
}

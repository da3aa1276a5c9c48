// Stand-in for nopCommerce: namespaces the plug-in imports but takes nothing from. One empty marker each,
// so that the `using` directives resolve. Not nopCommerce's code.
namespace Nop.Core.Domain.Media { public static class NamespacePlaceholder { } }
namespace Nop.Core.Domain.Tax { public static class NamespacePlaceholder { } }
namespace Nop.Services.Authentication { public static class NamespacePlaceholder { } }
namespace Nop.Services.Discounts { public static class NamespacePlaceholder { } }
namespace Nop.Services.Media { public static class NamespacePlaceholder { } }
namespace Nop.Services.Security { public static class NamespacePlaceholder { } }
namespace Nop.Services.Shipping { public static class NamespacePlaceholder { } }
namespace Nop.Services.Stores { public static class NamespacePlaceholder { } }
namespace Nop.Web.Factories { public static class NamespacePlaceholder { } }
namespace Nop.Web.Framework.Mvc { public static class NamespacePlaceholder { } }
namespace Nop.Web.Infrastructure { public static class NamespacePlaceholder { } }

// Stand-in for nopCommerce's web framework (Nop.Web.*): controller and view-component bases, model bases, the
// attributes the plug-in's controllers and models carry, routing contracts and the admin system-warning event.
// Not nopCommerce's code.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    public static class EnumExtensions
    {
        /// <summary>The enum's values as a select list, the current one selected.</summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var items = Enum.GetValues(typeof(TEnum)).Cast<object>()
                .Where(value => valuesToExclude == null || !valuesToExclude.Contains(Convert.ToInt32(value)))
                .Select(value => new { Id = Convert.ToInt32(value), Name = value.ToString() });
            object selected = markCurrentAsSelected ? Convert.ToInt32(enumObj) : null;

            return Task.FromResult(new SelectList(items, "Id", "Name", selected));
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
        {
            return Task.FromResult<IViewComponentResult>(View(viewName, model));
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>Adds one locale model per language and lets <paramref name="configure"/> fill it.</summary>
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
            IList<TLocalizedModelLocal> locales, Func<TLocalizedModelLocal, int, Task> configure)
            where TLocalizedModelLocal : ILocalizedLocaleModel
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = Activator.CreateInstance<TLocalizedModelLocal>();
                locale.LanguageId = language.Id;
                if (configure != null)
                    await configure(locale, locale.LanguageId);
                locales.Add(locale);
            }
        }
    }

    public abstract class BasePaymentController : BaseController
    {
    }

    /// <summary>Selects an action only when the posted form holds one of the named submit buttons.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;

            return submitButtonNames.Any(name => request.Form.Keys.Any(key => key.StartsWith(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin system-warnings page is built; consumers add their warnings.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Names the permission an admin action needs. The stand-in host has no admin sign-in, so it is not enforced.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(string permission) => Permission = permission;
        public string Permission { get; }
    }

    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "ManagePaymentMethods";
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale resources by its key.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }

    /// <summary>Marks a property whose posted value is kept as typed (not trimmed).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>The language segment of public routes; empty, as the stand-in has no SEO-friendly language URLs.</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }

    public interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null);
    }

    /// <summary>Builds URLs of named routes for the current request.</summary>
    public class NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator) : INopUrlHelper
    {
        public string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null)
        {
            var httpContext = httpContextAccessor.HttpContext;
            var hash = string.IsNullOrEmpty(fragment) ? default : new FragmentString("#" + fragment);
            if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
                return linkGenerator.GetPathByRouteValues(httpContext, routeName, values, fragment: hash);

            return linkGenerator.GetUriByRouteValues(httpContext, routeName, values, protocol, host == null ? null : new HostString(host), fragment: hash);
        }
    }
}

// Stand-in for nopCommerce (Nop.Core.Infrastructure): the engine that resolves services for code that is not
// built by dependency injection, and the file provider. Not nopCommerce's code.
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public static class EngineContext
{
    public static IEngine Current { get; private set; }

    /// <summary>Makes the engine resolve from the host's root service provider.</summary>
    public static IEngine Create(IServiceProvider serviceProvider) => Current = new NopEngine(serviceProvider);
}

/// <summary>Resolves from the given scope, else the current request's services, else the root provider.</summary>
public class NopEngine(IServiceProvider serviceProvider) : IEngine
{
    public T Resolve<T>(IServiceScope scope = null) where T : class
    {
        var provider = scope?.ServiceProvider
            ?? serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
            ?? serviceProvider;

        return provider.GetService<T>();
    }
}

/// <summary>Maps virtual paths ("~/x", "/x") to files under the web host's content root.</summary>
public class NopFileProvider : INopFileProvider
{
    private readonly string _root;

    public NopFileProvider(IWebHostEnvironment webHostEnvironment) => _root = webHostEnvironment.ContentRootPath;

    public string MapPath(string path)
    {
        path = path.Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(_root, path);
    }
}

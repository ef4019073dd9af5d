using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;

namespace POS.Tests;

/// <summary>
/// Test double of a repository interface: each member runs the real repository, except the members
/// a test replaces by name, which run the test's own code instead. Used for members that run
/// T-SQL or stored procedures, which SQLite cannot run.
/// </summary>
public class RepositoryDouble<T> : DispatchProxy where T : class
{
    private T _inner = null!;
    private readonly Dictionary<string, Func<object?[], object?>> _replaced = new();

    public RepositoryDouble<T> Replace(string member, Func<object?[], object?> body)
    {
        _replaced[member] = body;
        return this;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (_replaced.TryGetValue(targetMethod!.Name, out var body))
            return body(args ?? []);
        try
        {
            return targetMethod.Invoke(_inner, args);
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(exception.InnerException);
            throw;
        }
    }

    public static T Wrap(T inner, Action<RepositoryDouble<T>> replace)
    {
        var proxy = Create<T, RepositoryDouble<T>>();
        var repositoryDouble = (RepositoryDouble<T>)(object)proxy;
        repositoryDouble._inner = inner;
        replace(repositoryDouble);
        return proxy;
    }
}

public static class RepositoryDoubleExtensions
{
    /// <summary>
    /// Registers TService as a double over the program's own TImplementation.
    /// </summary>
    public static IServiceCollection AddDouble<TService, TImplementation>(this IServiceCollection services, Action<RepositoryDouble<TService>> replace)
        where TService : class
        where TImplementation : class, TService
        => services.AddDouble<TService, TImplementation>((repositoryDouble, _, _) => replace(repositoryDouble));

    /// <summary>
    /// The same, for replaced members that use the request's services or the real repository.
    /// </summary>
    public static IServiceCollection AddDouble<TService, TImplementation>(this IServiceCollection services, Action<RepositoryDouble<TService>, IServiceProvider, TImplementation> replace)
        where TService : class
        where TImplementation : class, TService
        => services.AddScoped(provider =>
        {
            var inner = ActivatorUtilities.CreateInstance<TImplementation>(provider);
            return RepositoryDouble<TService>.Wrap(inner, repositoryDouble => replace(repositoryDouble, provider, inner));
        });
}

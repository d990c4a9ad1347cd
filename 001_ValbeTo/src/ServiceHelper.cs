namespace ValbeTo;

/// <summary>
/// The app's services, for code that DI does not construct.
/// </summary>
public static class ServiceHelper
{
    private static IServiceProvider? _services;

    public static void Initialize(IServiceProvider serviceProvider) => _services = serviceProvider;

    public static T? GetService<T>() where T : class => _services?.GetService<T>();
}

namespace ValbeTo;

/// <summary>
/// The app's services, for code that DI does not construct.
/// </summary>
public static class ServiceHelper
{
    public static IServiceProvider? Services { get; private set; }

    public static void Initialize(IServiceProvider serviceProvider) => Services = serviceProvider;

    public static T? GetService<T>() where T : class => Services?.GetService<T>();
}

using ValbeTo.Pages;

namespace ValbeTo;

/// <summary>
/// The one page of the app: MainPage, from DI.
/// </summary>
public class AppShell : Shell
{
    public AppShell()
    {
        Items.Add(new ShellContent
        {
            Route = nameof(MainPage),
            ContentTemplate = new DataTemplate(() => ServiceHelper.GetService<MainPage>())
        });
    }
}

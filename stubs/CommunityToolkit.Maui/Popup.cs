// Stand-in for CommunityToolkit.Maui (not served here): UseMauiCommunityToolkit, Popup and
// ShowPopupAsync, with the toolkit's XAML namespace.
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>
    /// A view shown modally over a page until CloseAsync.
    /// </summary>
    public class Popup : ContentView
    {
        internal readonly TaskCompletionSource Closed = new();
        internal Page? Host;

        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public async Task CloseAsync()
        {
            if (Host != null)
                await Host.Navigation.PopModalAsync();
            Closed.TrySetResult();
        }
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class PopupExtensions
    {
        /// <summary>
        /// Shows the popup modally over the page; completes when it closes.
        /// </summary>
        public static async Task ShowPopupAsync(this Page page, Popup popup)
        {
            var host = new ContentPage
            {
                BackgroundColor = Colors.Black.WithAlpha(0.3f),
                Content = new Grid { Children = { popup } }
            };
            popup.HorizontalOptions = popup.VerticalOptions = LayoutOptions.Center;
            if (popup.CanBeDismissedByTappingOutsideOfPopup)
                host.Content.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await popup.CloseAsync()) });
            popup.Host = host;
            await page.Navigation.PushModalAsync(host);
            await popup.Closed.Task;
        }
    }
}

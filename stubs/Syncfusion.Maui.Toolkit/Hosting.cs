// Stand-in for Syncfusion.Maui.Toolkit (not served here). The app uses no Syncfusion control,
// so configuring the toolkit hands the builder back.
using Microsoft.Maui.Hosting;

namespace Syncfusion.Maui.Toolkit.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder ConfigureSyncfusionToolkit(this MauiAppBuilder builder) => builder;
    }
}

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Handlers;
#if MACCATALYST
using ValbeTo.Platforms.MacCatalyst; // Przestrzeń nazw, w której jest CursorExtensions
#endif

namespace ValbeTo.Common;

/// <summary>
/// Attached property that applies a platform cursor and reapplies it whenever the element gets a
/// new handler.
/// </summary>
public class CursorBehavior
{
    // Definicja Attached Property dla Cursor
    public static readonly BindableProperty CursorProperty =
        BindableProperty.CreateAttached(
            "Cursor",
            typeof(CursorIcon),
            typeof(CursorBehavior),
            CursorIcon.Arrow, // Domyślny kursor
            propertyChanged: CursorChanged);

    // Getter i Setter dla właściwości CursorProperty
    public static CursorIcon GetCursor(BindableObject view) => (CursorIcon)view.GetValue(CursorProperty);

    public static void SetCursor(BindableObject view, CursorIcon value) => view.SetValue(CursorProperty, value);

    private static void CursorChanged(BindableObject bindable, object oldvalue, object newvalue)
    {
        if (bindable is Microsoft.Maui.Controls.VisualElement visualElement)
        {
            // Removing before adding leaves exactly one subscription however often the value
            // changes.
            visualElement.HandlerChanged -= OnVisualElementHandlerChanged;
            visualElement.HandlerChanged += OnVisualElementHandlerChanged;

            ApplyCursor(visualElement);
        }
    }

    // Obsługa zdarzenia zmiany handlera
    private static void OnVisualElementHandlerChanged(object sender, EventArgs e)
    {
        if (sender is Microsoft.Maui.Controls.VisualElement visualElement)
            ApplyCursor(visualElement);
    }

    // Metoda do ustawiania kursora
    private static void ApplyCursor(Microsoft.Maui.Controls.VisualElement visualElement)
    {
        // Without a handler there is no native view yet. HandlerChanged applies the cursor once
        // one exists.
#if MACCATALYST
        if (visualElement.Handler?.MauiContext is not null)
            visualElement.SetCustomCursor(GetCursor(visualElement), visualElement.Handler.MauiContext);
#endif
    }
}

/*
 * Gives a MAUI element a custom macOS pointer: SetCustomCursor attaches a UIKit pointer
 * interaction to the element's native view, and the interaction's delegate sets an AppKit NSCursor
 * through raw Objective-C messages while the pointer is over the view, then the arrow when it
 * leaves.
 */
using System.Runtime.InteropServices;
using Microsoft.Maui.Platform;
using ObjCRuntime;
using UIKit;
using ValbeTo.Common;

namespace ValbeTo.Platforms.MacCatalyst;

/// <summary>
/// Sets the mouse pointer (AppKit's NSCursor) while the pointer is over an element.
/// </summary>
public static class CursorExtensions
{
    public static void SetCustomCursor(this VisualElement visualElement, CursorIcon cursor, IMauiContext? mauiContext)
    {
        // Nothing is attached without a MAUI context, or when the element's platform view is not a
        // UIView.
        if (mauiContext is null || visualElement.ToPlatform(mauiContext) is not UIView view)
            return;

        // One pointer interaction per view: a new cursor replaces the old one.
        foreach (var interaction in view.Interactions.OfType<UIPointerInteraction>().ToList())
            view.RemoveInteraction(interaction);

        view.AddInteraction(new UIPointerInteraction(new CursorPointerDelegate(cursor)));
    }

    private class CursorPointerDelegate : UIPointerInteractionDelegate
    {
        private readonly CursorIcon _cursor;

        public CursorPointerDelegate(CursorIcon cursor) => _cursor = cursor;

        /// <summary>
        /// UIKit asks this when the pointer enters the region; it sets the AppKit cursor as a side
        /// effect and returns no UIKit style.
        /// </summary>
        public override UIPointerStyle? GetStyleForRegion(UIPointerInteraction interaction, UIPointerRegion region)
        {
            SetCursor(_cursor);
            return null;
        }

        public override void WillExitRegion(UIPointerInteraction interaction, UIPointerRegion region, IUIPointerInteractionAnimating animator)
        {
            // Leaving the region puts back the arrow, whatever cursor was chosen.
            SetCursor(CursorIcon.Arrow);
        }
    }

    private static void SetCursor(CursorIcon cursor)
    {
        // AppKit has no wait cursor; the arrow stands in for it.
        var selector = cursor switch
        {
            CursorIcon.Hand => "pointingHandCursor",
            CursorIcon.IBeam => "IBeamCursor",
            CursorIcon.Cross => "crosshairCursor",
            CursorIcon.SizeAll => "openHandCursor",
            _ => "arrowCursor"
        };
        // A class message to NSCursor returns its shared cursor (for example, Hand gives
        // pointingHandCursor), and sending that cursor set makes it the current one.
        var nsCursor = IntPtr_objc_msgSend(Class.GetHandle("NSCursor"), Selector.GetHandle(selector));
        void_objc_msgSend(nsCursor, Selector.GetHandle("set"));
    }

    [DllImport(ObjCRuntime.Constants.ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCRuntime.Constants.ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void void_objc_msgSend(IntPtr receiver, IntPtr selector);
}

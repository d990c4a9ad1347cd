using System;

namespace ValbeTo;

public partial class App : Microsoft.Maui.Controls.Application
{
    private bool _closingHandled;

    public App()
    {
        InitializeComponent();

        // Ensure signing session closes when app exits
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        var window = new Microsoft.Maui.Controls.Window(new AppShell())
        {
            Height = 768,
            Width = 1080
        };

        window.Destroying += OnWindowDestroying;

        return window;
    }

    private void OnWindowDestroying(object? sender, EventArgs e)
    {
        // Called when window is being destroyed (app closing)
        TryCloseSigningSession();
    }

    private void OnProcessExit(object? sender, EventArgs e)
    {
        // Called as last-resort ensuring token is released
        TryCloseSigningSession();
    }

    private void TryCloseSigningSession()
    {
        // Both window destruction and process exit call this, so the flag keeps the session close
        // to a single run.
        if (_closingHandled) return;
        // Set before the close call so that a close that throws is not retried by the later event.
        _closingHandled = true;

        try
        {
            var signingManager = ServiceHelper.GetService<ValbeTo.Signing.SigningManager>();
            signingManager?.CloseSigningSession();
        }
        catch
        {
            // Swallow to avoid blocking shutdown
        }
    }
}

/*
 * The constructor only runs InitializeComponent, which builds the controls declared in the paired
 * XAML markup; this part of the class adds no other members, state or event handlers to the main
 * page.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Devices;
using System.Security.Cryptography.Pkcs;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using ValbeTo.Common;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.Extensions.DependencyInjection;
using ValbeTo.Signing;
using RestSharp;
using itextsupport.SolverenExtension;

namespace ValbeTo.Client;

using MauiTextBox = Microsoft.Maui.Controls.Entry;

public partial class MainPage: ContentPage 
{

    public MainPage()
    {
        InitializeComponent();
    }
}

/*
 * Holds the bindable state for the main page: a certificate list, the chosen certificate and two
 * busy flags. Each property setter stores the new value and then raises PropertyChanged with the
 * property's name, so bound controls refresh. Replacing the Certificates collection raises that
 * event, while adding or removing items relies on ObservableCollection's own change notifications.
 * The signing service is passed into the constructor and kept for the model's lifetime.
 */
using ValbeTo.Common;
using ValbeTo.Pages;
using ValbeTo.Signing;
using Microsoft.Extensions.DependencyInjection;
using RestSharp;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Maui.Views;


namespace ValbeTo.PageModels;

public class MainPageModel : INotifyPropertyChanged
{
    internal readonly ISigningService signingService;
    private ObservableCollection<X509Certificate2Ext> _certificates = new();

    public ObservableCollection<X509Certificate2Ext> Certificates
    {
        get => _certificates;
        set
        {
            _certificates = value;
            OnPropertyChanged(nameof(Certificates));
        }
    }

    public X509Certificate2Ext? selectedCertificate;

    public X509Certificate2Ext? SelectedCertificate
    {
        get => selectedCertificate;
        set
        {
            selectedCertificate = value;
            OnPropertyChanged(nameof(SelectedCertificate));
        }
    }

    /// <summary>
    /// Starts true, so the page shows as loading until some caller sets it to false.
    /// </summary>
    private bool isLoading = true;

    public bool IsLoading
    {
        get => isLoading;
        set
        {
            isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    public bool IsSigning
    {
        get => isSigning;
        set
        {
            isSigning = value;
            OnPropertyChanged(nameof(IsSigning));
        }
    }

    private bool isSigning = false;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling member's name when no argument is given; the setters
    /// here pass nameof explicitly.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public MainPageModel(ISigningService _signingService)
    {
        signingService = _signingService;

    }
}

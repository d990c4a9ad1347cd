using ValbeTo.Common;
using ValbeTo.PageModels;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;
#if MACCATALYST
using ValbeTo.MacCatalyst.Signing;
#endif

namespace ValbeTo.Pages;

public partial class MainPage : ContentPage
{
	private readonly ValbeTo.Signing.SigningManager signingManager;
	public MainPageModel model;
    public SettingsData? settingsData;

    public static bool AppIsBusy { get; set; } = false;

    public readonly ValbeTo.Shared.Common.ILogger Logger;

    public MainPage(MainPageModel _model, ValbeTo.Signing.SigningManager _signingManager)
	{
		InitializeComponent();
		this.model = _model;
		this.signingManager = _signingManager;
		BindingContext = _model;
		Logger = new Logger();
		InitializeAppComponentsAsync();
			
    }

	#region LifeCycle
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    #endregion

    private async Task InitializeAppComponentsAsync()
    {
        try
        {
            // Show loading indicator
            MainThread.BeginInvokeOnMainThread(() =>
            {
                model.IsLoading = true;
                // Ensure CollectionView initial state
                model.Certificates = new ObservableCollection<X509Certificate2Ext>();
                model.SelectedCertificate = null;
            });

            // If on MacCatalyst, wait for signer process to be fully ready
#if MACCATALYST
            Logger.Log("Waiting for signer process to become ready...");
            await SigningServiceMacOS.WaitForSignerReadyAsync(30000);
            Logger.Log("Signer process is ready, loading certificates...");
#endif

            await LoadSettingsAsync();
            ServerCertValidationHelper.ApplyServerCertValidationBasedOnSettings(settingsData ?? new SettingsData());

            // Load certificates; ticking the checkbox for the saved setting loads them itself
            if (settingsData?.ShowAllCertificates == true && !showAllCertsCheckBox.IsChecked)
                showAllCertsCheckBox.IsChecked = true;
            else
                await LoadCertificates(showAllCertsCheckBox.IsChecked);
        }
        catch (TimeoutException ex)
        {
            Logger.LogError($"Timeout waiting for signer process: {ex.Message}");
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await ShowOkPopupAsync("Błąd", "Przekroczono limit czasu oczekiwania na proces podpisywania. Spróbuj ponownie uruchomić aplikację.", "OK");
            });
        }
        catch (Exception ex)
        {
            Logger.LogError($"Error during initialization: {ex.Message}");
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await ShowOkPopupAsync("Błąd", $"Błąd inicjalizacji: {ex.Message}", "OK");
            });
        }
    }

    private async void SignDocumentButton_Clicked(object sender, EventArgs e)
    {
        // Get selected certificate from CollectionView SelectedItem
        var selectedCert = CertificatesView.SelectedItem as X509Certificate2Ext;
        if (selectedCert == null)
        {
            await ShowOkPopupAsync("Powiadomienie", "Nie wskazano certyfikatu. Spróbuj ponownie.", "OK");
            return;
        }

        try
        {
            // Handle PIN input based on SC type
            string? PIN = null;
            if (selectedCert.SignatureLibrary.IsPinRequired)
            {
                PIN = await DisplayPromptAsync("Wprowadź PIN", "Podaj numer PIN do certyfikatu", "Zatwierdź", "Anuluj", null, maxLength: 20, keyboard: Keyboard.Password, "");
                if (PIN == null)
                {
                    return;
                }
                if (PIN.Length == 0)
                {
                    await ShowOkPopupAsync("Powiadomienie", "Number PIN musi zawierać znaki. Spróbuj ponownie.", "OK");
                    return;
                }
            }

            try
            {
                MainPage.AppIsBusy = true;
                model.IsSigning = true;

                // Run signing process in background thread to prevent UI freezing
                var attStatuses = await Task.Run(() => signingManager.RunSigningProcedure(selectedCert, PIN));
                bool closeAllDoc = GetSummaryText(attStatuses, out string summaryText);

                MainPage.AppIsBusy = false;
                model.IsSigning = false;
                if (closeAllDoc)
                {
                    Microsoft.Maui.Controls.Application.Current?.Quit();
                }
                else
                {
                    await ShowOkPopupAsync("Powiadomienie", summaryText, "OK");
                }
                
            }
            finally
            {
                MainPage.AppIsBusy = false;
                model.IsSigning = false;
            }

        }
        catch (Exception ex)
        {
            MainPage.AppIsBusy = false;
            model.IsSigning = false;

            Logger.Log($"Exception: {ex.Message}, {ex.StackTrace}");
            await ShowOkPopupAsync("Błąd", "Nieoczekiwany błąd. Sprawdź logi aplikacji.", "OK");
            return;
        }
    }

    internal bool GetSummaryText(List<AttStatus> attStatuses, out string result)
    {
        result = string.Empty;

        int signedCount = attStatuses.Count(a => a.status == SignatureStatus.Signed);
        int failedCount = attStatuses.Count - signedCount;

        bool flagCloseAllDoc = failedCount == 0 && signedCount > 0;

        if (attStatuses.Count == 1)
        {
            if (signedCount == 1)
            {
                result = "Dokument został podpisany.";
                return flagCloseAllDoc;
            }
            else
            {
                result = "Błąd przy podpisywaniu.\nSprawdź logi aplikacji.";
                return flagCloseAllDoc;
            }
        }
        else if (failedCount == 0)
        {
            result = $"Wszystkie dokumenty zostały podpisane.\nŁączna liczba dokumentów: {signedCount}.";
            return flagCloseAllDoc;
        }
        else
        {
            result = $"Błąd przy podpisywaniu.\nLiczba podpisanych dokumentów: {signedCount}.\nLiczba niepodpisanych dokumentów: {failedCount}.\nSprawdź logi aplikacji.";
            return flagCloseAllDoc;
        }
    }

    internal async void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		await LoadCertificates(e.Value);
	}

	internal async void OnRefreshCertificateList(object sender, EventArgs e)
	{
		await LoadCertificates(showAllCertsCheckBox.IsChecked);
	}

	private Task<List<X509Certificate2Ext>> EmptyListAsync()
	{
		// Return an empty list for cases where we don't want to load certificates
		return Task.FromResult(new List<X509Certificate2Ext>());
	}

    private async Task LoadSettingsAsync()
    {
        try
        {
            var sm = new SettingsManager();
            settingsData = sm.GetSettings();
            Logger.Log($"Settings loaded: DebugMode={settingsData.DebugMode}, Language={settingsData.Language}, ShowAllCertificates={settingsData.ShowAllCertificates}");
        }
        catch (Exception ex)
        {
            Logger.LogError($"Error loading settings: {ex.Message}");
            settingsData = new SettingsData(); // Use defaults on error
        }
    }
    internal async Task LoadCertificates(bool showAllCertificates)
    {
        try
        {
            // Remember previously selected certificate (by thumbprint) so we can restore selection
            string? previousSelectedThumbprint = model.SelectedCertificate?.Thumbprint;

            // Show loading indicator
            MainThread.BeginInvokeOnMainThread(() =>
            {
                model.IsLoading = true;
            });

            // Load certificates on a background thread
            var certs = await Task.Run(() => model.signingService.GetAvailableCertificates(showAllCertificates));

            if (certs is not null && certs.Count > 0)
            {
                // Try to find previously selected certificate instance in new list
                X509Certificate2Ext? selectedCert = null;
                if (!string.IsNullOrWhiteSpace(previousSelectedThumbprint))
                {
                    selectedCert = certs.FirstOrDefault(c =>
                        string.Equals(c.Thumbprint, previousSelectedThumbprint, StringComparison.OrdinalIgnoreCase));
                }

                // Fallback: choose first certificate if previous not present
                if (selectedCert is null)
                {
                    selectedCert = certs[0];
                }

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    model.Certificates = new ObservableCollection<X509Certificate2Ext>(certs);
                    model.SelectedCertificate = selectedCert;

                    // Reset the selection so the CollectionView picks it up
					CertificatesView.SelectedItem = null;
					CertificatesView.SelectedItem = selectedCert;
                    model.IsLoading = false;

                    // Dispatch again to ensure the CollectionView processes the selection
                    Dispatcher.Dispatch(() =>
                    {
                        CertificatesView.SelectedItem = null;
                        CertificatesView.SelectedItem = selectedCert;
                    });
                });
            }
            else
            {
                // Ensure collection gets refreshed in UI even when empty
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    model.Certificates = new ObservableCollection<X509Certificate2Ext>(certs ?? new List<X509Certificate2Ext>());
                    model.SelectedCertificate = null;
                    model.IsLoading = false;
                });
            }
        }
        catch (Exception ex)
        {
			Logger.Log($"Exception: {ex.Message}, {ex.StackTrace}");
			MainThread.BeginInvokeOnMainThread(() =>
            {
                model.IsLoading = false;
			});
	
			await ShowOkPopupAsync("Powiadomienie", $"Treść błędu: {ex.Message}{ex.StackTrace}", "OK"); 
			return;
		}
    }

    #region certigicateHandling
    public static List<string>? GetBase64Certificates(System.Security.Cryptography.X509Certificates.X509Certificate2? certificate)
    {
        List<string> Base64CertList = new();

        Base64CertList.Add(Convert.ToBase64String(certificate.RawData!));
        return Base64CertList;
    }

    #endregion

		private Task ShowOkPopupAsync(string title, string message, string buttonText = "OK")
		{
			var popup = new MessagePopup(title, message, buttonText);
			// Use PopupExtensions in app code
			return this.ShowPopupAsync(popup);
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private async void OnSettingsClicked(object sender, EventArgs e)
		{
			// Use current settings as initial values
            SettingsData data = new();
            if (settingsData != null)
                data = settingsData;

            // Show popup with fields prefilled
            var settingsPopup = new SettingsPopup(data);

			// Show popup and await its result
			await this.ShowPopupAsync(settingsPopup);

			// Validate result
			var result = settingsPopup.Result;
			if(result != null)// Only save settings if not cancelled
			{
				settingsData = result;

				await ShowOkPopupAsync("Ustawienia", "Ustawienia zostały zapisane.", "OK");
			}
		}
	}

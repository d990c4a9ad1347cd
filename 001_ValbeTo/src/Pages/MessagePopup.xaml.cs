using CommunityToolkit.Maui.Views;

namespace ValbeTo.Pages;

/// <summary>
/// A title, a message and one button that closes the popup.
/// </summary>
public partial class MessagePopup : Popup
{
    public MessagePopup(string title, string message, string buttonText)
    {
        InitializeComponent();

        TitleLabel.Text = title;
        MessageLabel.Text = message;
        OkButton.Text = buttonText;
    }

    private async void OnButtonClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }
}

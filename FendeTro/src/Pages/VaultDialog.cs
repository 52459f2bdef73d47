using FendeTro.Models;
using FendeTro.Services;
using FendeTro.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FendeTro.Pages;

/// <summary>
/// The vault window: the vault page in a dialog. Choosing Fill on a sign-in or a card closes it
/// and reports the choice in SelectedLogin or SelectedCard.
/// </summary>
public sealed class VaultDialog : ContentDialog
{
    public CredentialEntry? SelectedLogin { get; private set; }
    public CardDetails? SelectedCard { get; private set; }

    public VaultDialog()
    {
        var page = new VaultPage();
        page.FillPasswordRequested += (entry, _) => { SelectedLogin = entry; Hide(); };
        page.FillCardRequested += card => { SelectedCard = card; Hide(); };
        Content = page;
        PrimaryButtonText = "Done";
        DefaultButton = ContentDialogButton.Primary;
    }

    /// <summary>
    /// Asks Windows Hello that it is really the person, and opens the sign-in vault when it is.
    /// A refusal is explained in a small dialog on the given window.
    /// </summary>
    public static async Task<bool> AuthenticateAsync(XamlRoot root)
    {
        var (ok, message) = await CardVaultService.CheckHelloAsync("Open your vault. We need to be sure it is really you.");
        if (ok)
        {
            (await PasswordVaultService.CreateAsync())?.Unlock();
            return true;
        }

        await new ContentDialog { Title = "The vault stays closed", Content = message, CloseButtonText = "OK", XamlRoot = root }.ShowAsync();
        return false;
    }
}

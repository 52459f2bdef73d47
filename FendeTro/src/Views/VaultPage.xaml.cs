using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using FendeTro.Models;
using FendeTro.Services;

namespace FendeTro.Views;

/// <summary>
/// The Secret Keeper page. It holds two safes.
///
/// One safe keeps website sign-ins, with the actual secret word locked away on
/// its own. The other keeps card numbers, and it only opens with the special
/// gate-keeper key saved on the computer; without that key the card safe stays
/// shut and its numbers are never shown.
/// </summary>
public sealed partial class VaultPage : Page
{
    // The password safe is ready straight away. The card safe can only open
    // once the key has been fetched, so it stays empty until then.
    private PasswordVaultService? _passwords;
    private CardVaultService? _cards;

    /// <summary>
    /// While this is null, Save adds a new sign-in. Once it is set, Save updates the entry with
    /// this Id.
    /// </summary>
    private CredentialEntry? _editingEntry;

    /// <summary>
    /// Raised when someone chooses to fill the main browser's sign-in panel
    /// with one of their saved accounts. Carries the account and its secret
    /// word so MainWindow can paste them.
    /// </summary>
    public event Action<CredentialEntry, string>? FillPasswordRequested;

    /// <summary>
    /// Raised when someone chooses to fill the main browser's sign-in panel
    /// with one of their saved cards. Carries the full card details so
    /// MainWindow can paste them.
    /// </summary>
    public event Action<CardDetails>? FillCardRequested;

    public VaultPage()
    {
        this.InitializeComponent();
        this.Loaded += VaultPage_Loaded;
    }

    private async void VaultPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loading this page needs no prompt at all. The password safe works
        // right away; the card safe only opens later, when someone presses
        // "Open Card Safe".
        this.Loaded -= VaultPage_Loaded;

        _passwords = await PasswordVaultService.CreateAsync();
        _cards = await CardVaultService.CreateAsync();

        // If either safe fails, all three sections are hidden, including the password safe.
        // Returning here means the password list is never filled.
        if (_passwords is null || _cards is null)
        {
            VaultStatusText.Text =
                "Your Secret Keeper is locked and cannot be opened. It may have been saved by a different Windows account, or its key file is damaged. Your saved secrets are still safe, but they cannot be shown right now.";
            VaultStatusText.Visibility = Visibility.Visible;
            PasswordSection.Visibility = Visibility.Collapsed;
            PassphraseSection.Visibility = Visibility.Collapsed;
            CardsSection.Visibility = Visibility.Collapsed;
            return;
        }

        RefreshPasswordList();
    }

    // ------------------------------------------------------------
    // Password safe
    // ------------------------------------------------------------

    private void RefreshPasswordList()
    {
        // With no safe open, an empty list is used, so "No sign-ins saved yet." shows.
        var entries = _passwords?.GetAll() ?? new List<CredentialEntry>();
        PasswordList.ItemsSource = entries;
        NoPasswordsText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshCardList(IReadOnlyList<CardDetails> cards)
    {
        CardList.ItemsSource = cards;
        NoCardsText.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the entry being edited puts Save into add mode.
        _editingEntry = null;
        ClearPasswordForm();
        PasswordForm.Visibility = Visibility.Visible;
        AddPasswordButton.Visibility = Visibility.Collapsed;
    }

    private void EditPassword_Click(object sender, RoutedEventArgs e)
    {
        // Each row's buttons carry their own item in Tag, through Tag="{Binding}" in the template.
        if (sender is FrameworkElement element && element.Tag is CredentialEntry entry)
        {
            _editingEntry = entry;
            // Clearing comes first because it resets the placeholder. The edit placeholder and the
            // copied fields must be set after it, or they would be wiped.
            ClearPasswordForm();
            SiteNameBox.Text = entry.SiteName;
            SiteUrlBox.Text = entry.SiteUrl;
            UsernameBox.Text = entry.Username;
            // The stored secret is locked away. For safety it is not read back
            // into the form; mention that it stays as it is.
            PasswordEntry.PlaceholderText = "Keep the old secret, or type a new one";
            PasswordForm.Visibility = Visibility.Visible;
            AddPasswordButton.Visibility = Visibility.Collapsed;
        }
    }

    private void CancelPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        _editingEntry = null;
        ClearPasswordForm();
        PasswordForm.Visibility = Visibility.Collapsed;
        AddPasswordButton.Visibility = Visibility.Visible;
    }

    private void SavePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_passwords is null)
        {
            return;
        }

        bool succeeded;
        if (_editingEntry is null)
        {
            succeeded = _passwords.Add(SiteNameBox.Text, SiteUrlBox.Text, UsernameBox.Text, PasswordEntry.Password);
        }
        else
        {
            succeeded = _passwords.Update(
                _editingEntry.Id,
                SiteNameBox.Text,
                SiteUrlBox.Text,
                UsernameBox.Text,
                PasswordEntry.Password);
        }

        // On failure the form stays open and _editingEntry is kept, so the next Save still updates
        // the same entry instead of adding a new one.
        if (succeeded)
        {
            _editingEntry = null;
            ClearPasswordForm();
            PasswordForm.Visibility = Visibility.Collapsed;
            AddPasswordButton.Visibility = Visibility.Visible;
            RefreshPasswordList();
        }
        else
        {
            FormNote.Text = "Please fill in the sign-in name and the secret word.";
            FormNote.Visibility = Visibility.Visible;
        }
    }

    private void SuggestPassphraseButton_Click(object sender, RoutedEventArgs e)
    {
        // This replaces whatever was typed in the secret word box, and also puts the phrase on the
        // clipboard.
        PasswordEntry.Password = PassphraseMaker.MakeAndCopy();
        FormNote.Text =
            $"{PassphraseMaker.StrengthNote} The phrase is already copied, ready to paste.";
        FormNote.Visibility = Visibility.Visible;
    }

    private void ClearPasswordForm()
    {
        SiteNameBox.Text = string.Empty;
        SiteUrlBox.Text = string.Empty;
        UsernameBox.Text = string.Empty;
        PasswordEntry.Password = string.Empty;
        PasswordEntry.PlaceholderText = "Your password or passphrase";
        FormNote.Visibility = Visibility.Collapsed;
    }

    private void FillPassword_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is CredentialEntry entry && _passwords is not null)
        {
            var secret = _passwords.GetPassword(entry);
            // A missing or empty secret word raises no event, so nothing is filled and no message
            // is shown.
            if (!string.IsNullOrEmpty(secret))
            {
                FillPasswordRequested?.Invoke(entry, secret);
            }
        }
    }

    private void RemovePassword_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is CredentialEntry entry)
        {
            // The list is refreshed even when _passwords is null, which then shows it as empty.
            _passwords?.Remove(entry.Id);
            RefreshPasswordList();
        }
    }

    private void MakePassphraseButton_Click(object sender, RoutedEventArgs e)
    {
        PassphraseBox.Text = PassphraseMaker.MakeAndCopy();
        PassphraseStatus.Text = PassphraseMaker.StrengthNote;
        PassphraseStatus.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------
    // Card safe
    // ------------------------------------------------------------

    private async void UnlockCardsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cards is null)
        {
            return;
        }

        // This is where the windows appear: the key is fetched, or set up the
        // very first time, and the card safe opens.
        var result = await _cards.UnlockAsync();
        // On failure the open button stays visible, so the user can try again.
        if (!result.Success)
        {
            CardSectionNote.Text = result.Message;
            CardSectionNote.Visibility = Visibility.Visible;
            return;
        }

        CardSectionNote.Visibility = Visibility.Collapsed;
        UnlockCardsButton.Visibility = Visibility.Collapsed;
        AddCardButton.Visibility = Visibility.Visible;
        // A successful unlock is taken to always carry a card list.
        RefreshCardList(result.Cards!);
    }

    private void AddCardButton_Click(object sender, RoutedEventArgs e)
    {
        // AddCardButton is collapsed in the markup and only shown after an unlock, so this form
        // can only be reached with the card safe open.
        CardForm.Visibility = Visibility.Visible;
        AddCardButton.Visibility = Visibility.Collapsed;
    }

    private void CancelCardButton_Click(object sender, RoutedEventArgs e)
    {
        CardFormNote.Visibility = Visibility.Collapsed;
        CardForm.Visibility = Visibility.Collapsed;
        AddCardButton.Visibility = Visibility.Visible;
    }

    private async void SaveCardButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cards is null)
        {
            return;
        }

        // Text is trimmed before parsing, so " 7 " is accepted as month 7.
        if (!int.TryParse(CardMonthBox.Text.Trim(), out var month) || month < 1 || month > 12)
        {
            CardFormNote.Text = "The month should be a number from 1 to 12.";
            CardFormNote.Visibility = Visibility.Visible;
            return;
        }

        if (!int.TryParse(CardYearBox.Text.Trim(), out var year))
        {
            CardFormNote.Text = "Please type the year the card stops working, like 2030.";
            CardFormNote.Visibility = Visibility.Visible;
            return;
        }

        // A year written as two digits, like "26", reads most easily next to
        // the month as "26", so it is read as 2026.
        if (year < 100)
        {
            year += 2000;
        }

        // The third value is ignored. The list is read again from UnlockedCards below.
        var (added, message, _) = await _cards.AddCardAsync(
            CardNameBox.Text,
            CardNumberBox.Text,
            month,
            year);

        if (!added)
        {
            CardFormNote.Text = message;
            CardFormNote.Visibility = Visibility.Visible;
            return;
        }

        // The boxes are cleared only after a successful add, so on failure the typed details stay
        // for correcting.
        CardNameBox.Text = string.Empty;
        CardNumberBox.Text = string.Empty;
        CardMonthBox.Text = string.Empty;
        CardYearBox.Text = string.Empty;
        CardFormNote.Visibility = Visibility.Collapsed;
        CardForm.Visibility = Visibility.Collapsed;
        AddCardButton.Visibility = Visibility.Visible;
        RefreshCardList(_cards.UnlockedCards);
    }

    /// <summary>
    /// No _cards check is needed here, because cards only appear in the list after an unlock.
    /// </summary>
    private void FillCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is CardDetails card)
        {
            FillCardRequested?.Invoke(card);
        }
    }

    private void RemoveCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is CardDetails card && _cards is not null)
        {
            _cards.RemoveCard(card.Id);
            RefreshCardList(_cards.UnlockedCards);
        }
    }
}

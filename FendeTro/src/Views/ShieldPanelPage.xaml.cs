/*
 * A settings page that loads the stored shield options into its switches and DNS box, then writes
 * each change back to ShieldSettingsStore.Current and calls SaveAndNotify. It also manages a
 * Gemini key through GeminiKeyStore. Saving or forgetting the key refreshes the key controls and
 * rebuilds the voice preset list, because presets after Story are listed only while a key exists.
 * RefreshVoiceList and VoicePresetBox_SelectionChanged must filter presets identically, so that a
 * visible index means the same preset in both.
 */
using System;
using System.Linq;
using FendeTro.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FendeTro.Views;

public sealed partial class ShieldPanelPage : Page
{
    public ShieldPanelPage()
    {
        InitializeComponent();

        var s = ShieldSettingsStore.Current;
        AdBlockerSwitch.IsOn = s.BlockAds;
        PopupSwitch.IsOn     = s.BlockPopups;
        TruthLensSwitch.IsOn = s.TruthLens;
        SafeFormSwitch.IsOn  = s.SafeForms;
        HideScrollbarSwitch.IsOn = s.HideScrollbar;
        RefreshVoiceList();
        // The index order here (0 Quad9, 1 CloudflareFamily, 2 otherwise) must match the reverse
        // mapping in SecureDnsBox_SelectionChanged.
        SecureDnsBox.SelectedIndex = s.SecureDns switch
        {
            SecureDnsMode.Quad9 => 0,
            SecureDnsMode.CloudflareFamily => 1,
            _ => 2
        };

        // The handler detaches itself, so the key UI is refreshed only on the first load.
        Loaded += ShieldPanelPage_Loaded;
    }

    private void ShieldPanelPage_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= ShieldPanelPage_Loaded;
        RefreshKeyUi();
    }

    private void RefreshVoiceList()
    {
        // The handler stays detached while the list is cleared and refilled, so the index changes
        // this causes never write a preset back to SpeechService.
        VoicePresetBox.SelectionChanged -= VoicePresetBox_SelectionChanged;
        VoicePresetBox.Items.Clear();

        bool hasKey = GeminiKeyStore.HasKey;
        var current = SpeechService.CurrentPreset;
        // Without a key only presets up to Story in enum order are listed, so the free tiers must
        // stay first in VoicePreset. The handler below filters the same way.
        var available = Enum.GetValues<VoicePreset>()
            .Where(p => hasKey || p <= VoicePreset.Story)
            .ToList();

        foreach (var p in available)
            VoicePresetBox.Items.Add(SpeechService.PresetLabel(p));

        // A premium pick with no key falls back to a free voice.
        if (!available.Contains(current))
        {
            // For example, if a tier after Story was chosen and the key is then forgotten, that
            // preset is missing from the list, so Friendly is shown and stored in its place.
            current = VoicePreset.Friendly;
            SpeechService.CurrentPreset = current;
        }

        VoicePresetBox.SelectedIndex = available.IndexOf(current);
        VoicePresetBox.SelectionChanged += VoicePresetBox_SelectionChanged;
    }

    private void RefreshKeyUi()
    {
        bool hasKey = GeminiKeyStore.HasKey;
        ForgetKeyButton.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;

        if (hasKey)
        {
            KeyBox.PlaceholderText = "Key saved. Type a new one to replace it.";
            KeyNote.Text = "Your key is saved and locked on this computer.";
            KeyNote.Visibility = Visibility.Visible;
        }
        else
        {
            KeyBox.PlaceholderText = "Paste your free Gemini key here";
            KeyNote.Visibility = Visibility.Collapsed;
        }

        // Rebuilding the voice list here makes the premium presets appear or vanish as soon as the
        // key is saved or cleared.
        RefreshVoiceList();
    }

    private async void SaveKeyButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimming makes a whitespace-only paste count as empty, so it shows the prompt instead of
        // being saved.
        var key = KeyBox.Password.Trim();
        if (key.Length == 0)
        {
            KeyNote.Text = "Please paste a key first.";
            KeyNote.Visibility = Visibility.Visible;
            return;
        }

        await GeminiKeyStore.SaveKeyAsync(key);
        // The field is emptied after saving, and RefreshKeyUi then switches the placeholder to the
        // saved-key text.
        KeyBox.Password = "";
        RefreshKeyUi();
    }

    private void ForgetKeyButton_Click(object sender, RoutedEventArgs e)
    {
        GeminiKeyStore.ClearKey();
        KeyBox.Password = "";
        RefreshKeyUi();
        // This must come after RefreshKeyUi, which hides KeyNote when no key exists; in the
        // reverse order the message would be hidden.
        KeyNote.Text = "Your key is forgotten. You can add it again any time.";
        KeyNote.Visibility = Visibility.Visible;
    }

    private void VoicePresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 means nothing is selected, which happens while the list is being cleared.
        if (VoicePresetBox.SelectedIndex < 0) return;

        // Map the visible index back to a preset the same way the list was
        // built, so the locked tiers can never be picked by index.
        bool hasKey = GeminiKeyStore.HasKey;
        var presets = Enum.GetValues<VoicePreset>()
            .Where(p => hasKey || p <= VoicePreset.Story)
            .ToList();
        // The bounds check skips any index that falls outside the rebuilt list.
        if (VoicePresetBox.SelectedIndex < presets.Count)
            SpeechService.CurrentPreset = presets[VoicePresetBox.SelectedIndex];
    }

    private void AdBlockerSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // Each toggle handler updates one field of the shared settings object and then persists
        // and broadcasts the whole object.
        ShieldSettingsStore.Current.BlockAds = AdBlockerSwitch.IsOn;
        ShieldSettingsStore.SaveAndNotify();
    }

    private void PopupSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        ShieldSettingsStore.Current.BlockPopups = PopupSwitch.IsOn;
        ShieldSettingsStore.SaveAndNotify();
    }

    private void TruthLensSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        ShieldSettingsStore.Current.TruthLens = TruthLensSwitch.IsOn;
        ShieldSettingsStore.SaveAndNotify();
    }

    private void SafeFormSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        ShieldSettingsStore.Current.SafeForms = SafeFormSwitch.IsOn;
        ShieldSettingsStore.SaveAndNotify();
    }

    private void HideScrollbarSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        ShieldSettingsStore.Current.HideScrollbar = HideScrollbarSwitch.IsOn;
        ShieldSettingsStore.SaveAndNotify();
    }

    private void SecureDnsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var s = ShieldSettingsStore.Current;
        // Any index other than 0 or 1, including -1, turns secure DNS off.
        s.SecureDns = SecureDnsBox.SelectedIndex switch
        {
            0 => SecureDnsMode.Quad9,
            1 => SecureDnsMode.CloudflareFamily,
            _ => SecureDnsMode.Off
        };
        ShieldSettingsStore.SaveAndNotify();
    }
}

using FendeTro.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FendeTro.Views;

/// <summary>
/// The AI helper beside the page. It sends the page's words and the person's question to the
/// AI service with the stored key, trying the catalog's "guardian" models in order, and shows
/// the answer as it streams in.
/// </summary>
public sealed partial class GuardianPanel : UserControl
{
    private const string SystemPrompt =
        "You are Guardian, a patient helper inside a safe web browser used by children and older people. " +
        "Answer the question about the web page below in short, plain sentences. " +
        "If the page looks like a scam, a trick or a fake warning, say so kindly and clearly.";

    private readonly GeminiService _gemini = new();
    private CancellationTokenSource? _asking;

    /// <summary>Supplies the open page's text; set by the window.</summary>
    public Func<Task<string>>? PageTextProvider { get; set; }

    public event EventHandler? CloseRequested;

    public GuardianPanel()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _asking?.Cancel();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void AskButton_Click(object sender, RoutedEventArgs e)
    {
        var question = QuestionBox.Text.Trim();
        if (question.Length == 0)
        {
            StatusText.Text = "Type a question first.";
            return;
        }

        var key = await GeminiKeyStore.GetKeyAsync();
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusText.Text = "Save your Gemini key in the settings first.";
            return;
        }

        var pageText = PageTextProvider == null ? "" : await PageTextProvider();
        AnswerText.Text = "";
        StatusText.Text = "Thinking...";
        AskButton.IsEnabled = false;
        _asking = new CancellationTokenSource();
        try
        {
            var progress = new Progress<string>(piece => AnswerText.Text += piece);
            var reply = await _gemini.AskAsync(key, GuardianModels(), SystemPrompt,
                "The page says:\n" + pageText + "\n\nMy question: " + question, progress, _asking.Token);
            AnswerText.Text = reply.Text;
            StatusText.Text = "";
        }
        catch (GeminiException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "The helper could not be reached. Please check the connection and try again.";
        }
        finally
        {
            AskButton.IsEnabled = true;
        }
    }

    /// <summary>The catalog's models for the helper; none when the catalog has not loaded.</summary>
    private static IReadOnlyList<string> GuardianModels()
        => GeminiModelCatalogService.Current.Waterfalls.TryGetValue("guardian", out var models) ? models : new List<string>();
}

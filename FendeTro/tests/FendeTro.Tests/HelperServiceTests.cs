using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using FendeTro.Models;
using FendeTro.Services;

namespace FendeTro.Tests;

public class GeminiServiceTests
{
    [Fact]
    public async Task AskingWithNoModelIsRefusedBeforeAnyRequest()
    {
        var ex = await Assert.ThrowsAsync<GeminiException>(() => new GeminiService().AskAsync(
            "key", new List<string>(), "system", "question", null, CancellationToken.None));
        Assert.Equal("No brains are available right now. Please try again later.", ex.Message);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", false, "That brain is not available right now. Trying the next one.")]
    [InlineData(HttpStatusCode.TooManyRequests, "", false, "That brain is busy right now. Trying the next one.")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "", false, "The service is having a rest. Trying the next brain.")]
    [InlineData(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"API key not valid\"}}", true, "Your key does not look right. Please check it and save it again.")]
    [InlineData(HttpStatusCode.BadRequest, "not json", true, "The request was not understood. Try shorter text, then ask again.")]
    [InlineData(HttpStatusCode.Forbidden, "", true, "Your key was not accepted. Please check it and save it again.")]
    public void ErrorsEitherMoveToTheNextModelOrEndWithAFriendlyMessage(HttpStatusCode status, string body, bool ends, string message)
    {
        var error = GeminiService.ClassifyError(status, body);
        Assert.Equal(ends, error is GeminiException);
        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData("{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Hi\"},{\"text\":\" there\"}]}}]}", "Hi there")]
    [InlineData("{\"candidates\":[]}", "")]
    [InlineData("{\"candidates\":[{\"content\":{\"parts\":\"oops\"}}]}", "")]
    [InlineData("{broken", "")]
    public void StreamedChunksAreReadForTheirText(string data, string text)
    {
        Assert.Equal(text, GeminiService.ExtractText(data));
    }
}

[Collection("LocalFolder")]
public class GeminiModelCatalogTests
{
    private static void ForgetSavedCatalog() => File.Delete(Path.Combine(AppDataHelper.LocalFolderPath, "garnono.db"));

    [Fact]
    public async Task WithNoSavedCopyAndNoConnectionTheCatalogIsEmpty()
    {
        ForgetSavedCatalog();
        await GeminiModelCatalogService.LoadAsync();
        Assert.Empty(GeminiModelCatalogService.Current.Waterfalls);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(48)]
    public async Task ASavedCopyIsUsedWhenFreshAndWhenTheConnectionFails(int hoursOld)
    {
        ForgetSavedCatalog();
        var saved = new GeminiCatalog
        {
            Waterfalls = { ["guardian"] = new List<string> { "model-a", "model-b" } },
            UpdatedAt = DateTimeOffset.UtcNow.AddHours(-hoursOld)
        };
        await GeminiModelStore.SaveAsync(saved);

        await GeminiModelCatalogService.LoadAsync();

        Assert.Equal(new[] { "model-a", "model-b" }, GeminiModelCatalogService.Current.Waterfalls["guardian"]);
        Assert.Equal(saved.UpdatedAt.Value.ToUnixTimeSeconds(), GeminiModelCatalogService.Current.UpdatedAt!.Value.ToUnixTimeSeconds());
        ForgetSavedCatalog();
    }
}

[Collection("LocalFolder")]
public class ThemeManagerTests
{
    [Fact]
    public void TheChosenThemeIsSavedAndRestoredAtTheNextStart()
    {
        var path = Path.Combine(AppDataHelper.LocalFolderPath, "theme.txt");
        var applied = 0;
        Action count = () => applied++;
        ThemeManager.Applied += count;
        try
        {
            ThemeManager.Apply(AppThemeKind.ClearGlass);
            Assert.Equal("ClearGlass", File.ReadAllText(path));

            ThemeManager.Apply(AppThemeKind.DeepSapphire);
            File.WriteAllText(path, "ClearGlass");
            ThemeManager.RestoreSaved();
            Assert.Equal(AppThemeKind.ClearGlass, ThemeManager.Current);

            // Older saved words still mean the same look.
            File.WriteAllText(path, "Light");
            ThemeManager.RestoreSaved();
            Assert.Equal(AppThemeKind.CelestialIvory, ThemeManager.Current);
            Assert.Equal(4, applied);
        }
        finally
        {
            ThemeManager.Applied -= count;
            ThemeManager.Apply(AppThemeKind.DeepSapphire);
            File.Delete(path);
        }
    }
}

public class SpeechChunkTests
{
    [Fact]
    public void PageTextIsSpokenInChunksOfWholeLines()
    {
        var text = "First line.\r\n\r\nSecond line.\rThird " + new string('x', 20) + "\n" + new string('y', 40);
        var chunks = SpeechService.Current.ChunkText(text, 40);
        Assert.Equal(new[] { "First line. Second line.", "Third " + new string('x', 20), new string('y', 40) }, chunks);
        Assert.Empty(SpeechService.Current.ChunkText(" \n \r\n", 40));
    }

    [Fact]
    public async Task AReadingWithNoWordsLeavesNothingSpeaking()
    {
        Assert.False(await SpeechService.Current.SpeakAsync(" \n ", VoicePreset.Calm));
        Assert.False(SpeechService.Current.IsSpeaking);
    }
}

public class UpdateServiceTests
{
    [Fact]
    public async Task AnInstallerThatDoesNotMatchTheManifestsHashIsNeitherSavedNorStarted()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            context.Response.OutputStream.Write("a damaged download"u8);
            context.Response.Close();
        });
        var name = "FendeTro.Update." + Guid.NewGuid().ToString("N") + ".exe";
        var info = new UpdateInfo
        {
            Version = "99.0.0",
            InstallerUrl = $"http://127.0.0.1:{port}/{name}",
            Sha256 = Convert.ToHexString(SHA256.HashData("the installer"u8))
        };

        Assert.False(await UpdateService.Current.DownloadAndInstallUpdateAsync(info));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name)));
    }
}

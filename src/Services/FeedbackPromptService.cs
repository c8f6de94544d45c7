/*
 * Decides whether to ask the user for feedback, once, after seven days of use. It keeps a
 * first-run time and a shown flag in feedback-prompt.json under the roaming ProjectFlow folder.
 * The first call to either public method creates the file, which starts the clock, and
 * MarkShownAsync makes ShouldPromptAsync return false from then on.
 */
using System.IO;
using System.Text.Json;

namespace ProjectFlow.Agent.Services;

public sealed class FeedbackPromptService
{
    private const int PromptAfterDays = 7;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _statePath;

    public FeedbackPromptService()
    {
        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ProjectFlow");

        Directory.CreateDirectory(appDataDir);
        _statePath = Path.Combine(appDataDir, "feedback-prompt.json");
    }

    public async Task<bool> ShouldPromptAsync(CancellationToken ct = default)
    {
        var state = await LoadOrCreateAsync(ct);

        if (state.Shown)
        {
            return false;
        }

        // E.g. with the first run recorded at day 0, this returns false on day 6 and true from
        // exactly seven days on, until marked shown.
        return DateTimeOffset.UtcNow - state.FirstRunAt >= TimeSpan.FromDays(PromptAfterDays);
    }

    public async Task MarkShownAsync(CancellationToken ct = default)
    {
        var state = await LoadOrCreateAsync(ct);
        state.Shown = true;
        await SaveAsync(state, ct);
    }

    private async Task<FeedbackPromptState> LoadOrCreateAsync(CancellationToken ct)
    {
        if (!File.Exists(_statePath))
        {
            var fresh = new FeedbackPromptState { FirstRunAt = DateTimeOffset.UtcNow };
            await SaveAsync(fresh, ct);
            return fresh;
        }

        try
        {
            var raw = await File.ReadAllTextAsync(_statePath, ct);
            return JsonSerializer.Deserialize<FeedbackPromptState>(raw, JsonOptions) ?? new FeedbackPromptState
            {
                FirstRunAt = DateTimeOffset.UtcNow
            };
        }
        catch (JsonException)
        {
            // A corrupt file is replaced with fresh state, which restarts the seven-day clock; a
            // file holding null gets fresh state without saving it.
            var fresh = new FeedbackPromptState { FirstRunAt = DateTimeOffset.UtcNow };
            await SaveAsync(fresh, ct);
            return fresh;
        }
    }

    private async Task SaveAsync(FeedbackPromptState state, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(state, JsonOptions);
        await File.WriteAllTextAsync(_statePath, json, ct);
    }

    private sealed class FeedbackPromptState
    {
        public DateTimeOffset FirstRunAt { get; set; }
        public bool Shown { get; set; }
    }
}

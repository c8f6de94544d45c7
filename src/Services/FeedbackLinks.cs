/*
 * Opens the feedback form address through the shell, so the user's default browser handles it.
 */
using System.Diagnostics;

namespace ProjectFlow.Agent.Services;

public static class FeedbackLinks
{
    public const string FormUrl =
        "https://docs.google.com/forms/d/e/FEEDBACK_FORM_ID/viewform";

    public static void OpenFeedbackForm()
    {
        Process.Start(new ProcessStartInfo(FormUrl) { UseShellExecute = true });
    }
}

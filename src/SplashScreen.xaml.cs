/*
 * Shows a splash window that can display status text or switch to a blocked message whose button
 * shuts the application down. It also holds its own closing until MinDisplayMs has passed since
 * construction. SetStatus and ShowBlocked use Dispatcher.Invoke, so other threads can call them.
 */
using System.Threading.Tasks;
using System.Windows;

namespace ProjectFlow.Agent;

public partial class SplashScreen : Window
{
    private const int MinDisplayMs = 1200;
    /// <summary>
    /// This starts at construction, not when the window is shown, so the minimum time is counted
    /// from creation.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

    public SplashScreen()
    {
        InitializeComponent();
    }

    public void SetStatus(string message)
    {
        Dispatcher.Invoke(() => StatusText.Text = message);
    }

    /// <summary>
    /// Garante pelo menos MinDisplayMs em tela antes de fechar, mesmo que a
    /// maior parte do trabalho ja tenha terminado.
    /// </summary>
    public async Task CloseAfterMinTimeAsync()
    {
        var elapsed = (int)_watch.ElapsedMilliseconds;
        // After 500 ms, remaining is 700 and closing waits 700 ms. After 1500 ms it is negative
        // and the window closes at once.
        var remaining = MinDisplayMs - elapsed;
        if (remaining > 0)
            await Task.Delay(remaining);

        Close();
    }

    public void ShowBlocked(string title, string message)
    {
        Dispatcher.Invoke(() =>
        {
            // The progress bar stays hidden. The blocked panel stays up until its button shuts
            // down the whole application.
            ProgressBar.Visibility = Visibility.Collapsed;
            BlockedTitle.Text = title;
            BlockedMessage.Text = message;
            BlockedPanel.Visibility = Visibility.Visible;
        });
    }

    private void BlockedCloseButton_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}

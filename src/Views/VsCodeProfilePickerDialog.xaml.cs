/*
 * Modal picker that lists profile names, preselects the first, and reports the choice through
 * SelectedProfile and DialogResult.
 */
using System.Linq;
using System.Windows;

namespace ProjectFlow.Agent.Views;

public partial class VsCodeProfilePickerDialog : Window
{
    public string? SelectedProfile { get; private set; }

    public VsCodeProfilePickerDialog(Window owner, List<string> profiles)
    {
        InitializeComponent();
        Owner = owner;
        ProfileListBox.ItemsSource = profiles;
        ProfileListBox.SelectedItem = profiles.FirstOrDefault();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedProfile = ProfileListBox.SelectedItem as string;
        // The entry named Default is reported as null, so the caller gets the same result as
        // confirming with nothing selected.
        if (SelectedProfile == "Default")
        {
            SelectedProfile = null;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ProfileListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no selection is ignored rather than closing the dialog.
        if (ProfileListBox.SelectedItem is null)
        {
            return;
        }

        SelectedProfile = ProfileListBox.SelectedItem as string;
        if (SelectedProfile == "Default")
        {
            SelectedProfile = null;
        }

        DialogResult = true;
        Close();
    }
}

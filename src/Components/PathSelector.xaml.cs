using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ProjectFlow.Agent.Components;

/// <summary>
/// Caixa de texto com botão de procurar pasta. PathChanged sai a cada mudança do caminho, digitado
/// ou escolhido.
/// </summary>
public partial class PathSelector : UserControl
{
    public PathSelector()
    {
        InitializeComponent();
    }

    public event Action<string>? PathChanged;

    public string? SelectedPath
    {
        get => PathTextBox.Text;
        set => PathTextBox.Text = value ?? string.Empty;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Selecione a pasta do repositório" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            PathTextBox.Text = dialog.FolderName;
    }

    private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e) => PathChanged?.Invoke(PathTextBox.Text);
}

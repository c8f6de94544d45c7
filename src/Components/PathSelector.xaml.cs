using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ProjectFlow.Agent.Components;

/// <summary>
/// Caixa de texto com botão de procurar pasta. PathChanged sai quando um caminho é escolhido: pelo
/// "Procurar..." ou ao sair da caixa de texto, e só se ele for diferente do último informado. Digitar
/// não dispara nada, e SelectedPath definido pelo código também não, mas passa a contar como o último.
/// </summary>
public partial class PathSelector : UserControl
{
    private string _lastPath = string.Empty;

    public PathSelector()
    {
        InitializeComponent();
    }

    public event Action<string>? PathChanged;

    public string? SelectedPath
    {
        get => PathTextBox.Text;
        set => PathTextBox.Text = _lastPath = value ?? string.Empty;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Selecione a pasta do repositório" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            PathTextBox.Text = dialog.FolderName;
            RaiseIfChanged();
        }
    }

    private void PathTextBox_LostFocus(object sender, RoutedEventArgs e) => RaiseIfChanged();

    private void RaiseIfChanged()
    {
        if (PathTextBox.Text == _lastPath) return;
        _lastPath = PathTextBox.Text;
        PathChanged?.Invoke(_lastPath);
    }
}

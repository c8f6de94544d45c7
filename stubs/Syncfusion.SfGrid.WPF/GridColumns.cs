// Stand-in for Syncfusion's grid columns and tap event arguments (paid licence, not served here):
// WPF DataGrid columns named by MappingName and HeaderText.
using System.Windows.Controls;
using System.Windows.Data;

namespace Syncfusion.UI.Xaml.Grid;

public sealed class GridTextColumn : DataGridTextColumn
{
    public string MappingName
    {
        get => (Binding as Binding)?.Path.Path ?? string.Empty;
        set => Binding = new Binding(value);
    }

    public string HeaderText
    {
        get => Header as string ?? string.Empty;
        set => Header = value;
    }
}

public sealed class GridTemplateColumn : DataGridTemplateColumn
{
    public string MappingName { get; set; } = string.Empty;

    public string HeaderText
    {
        get => Header as string ?? string.Empty;
        set => Header = value;
    }
}

public sealed class GridCellTappedEventArgs(DataGridColumn column) : EventArgs
{
    public DataGridColumn Column { get; } = column;
}

public sealed class GridCellDoubleTappedEventArgs(DataGridColumn column) : EventArgs
{
    public DataGridColumn Column { get; } = column;
}

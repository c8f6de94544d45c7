// Stand-in for Syncfusion's SfDataGrid (paid licence, not served here): a WPF DataGrid with the
// members ProjectsView uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid;

public enum GridColumnSizer
{
    None,
    Star,
}

public sealed class SfDataGrid : DataGrid
{
    private GridColumnSizer _columnSizer;

    public SfDataGrid()
    {
        // The DataGrid marks the mouse events of its cells handled, so the tap is read from
        // handled events too.
        AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (FindCell(e.OriginalSource) is { } cell)
                CellTapped?.Invoke(this, new GridCellTappedEventArgs(cell.Column));
        }), handledEventsToo: true);
        MouseDoubleClick += (_, e) =>
        {
            if (FindCell(e.OriginalSource) is { } cell)
                CellDoubleTapped?.Invoke(this, new GridCellDoubleTappedEventArgs(cell.Column));
        };
    }

    public event EventHandler<GridCellTappedEventArgs>? CellTapped;
    public event EventHandler<GridCellDoubleTappedEventArgs>? CellDoubleTapped;

    public bool AllowEditing
    {
        get => !IsReadOnly;
        set => IsReadOnly = !value;
    }

    public GridColumnSizer ColumnSizer
    {
        get => _columnSizer;
        set
        {
            _columnSizer = value;
            ColumnWidth = value == GridColumnSizer.Star ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto;
        }
    }

    private static DataGridCell? FindCell(object source)
    {
        var current = source as DependencyObject;
        while (current is not null and not DataGridCell)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as DataGridCell;
    }
}

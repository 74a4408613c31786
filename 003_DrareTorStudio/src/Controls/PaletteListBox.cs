using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Controls;

/// <summary>
/// The component palette: a double click inserts the item into the open document, a drag carries its kind to the
/// designer surface (<see cref="RendererHost"/>), which inserts it where it is dropped.
/// </summary>
public sealed class PaletteListBox : ListBox
{
    /// <summary>Data format of a dragged palette item; the value is the node kind.</summary>
    public const string DragFormat = "DrareTor.PaletteItem";

    public static readonly DependencyProperty InsertCommandProperty =
        DependencyProperty.Register(nameof(InsertCommand), typeof(ICommand), typeof(PaletteListBox));

    private Point? _dragStart;

    public ICommand? InsertCommand
    {
        get => (ICommand?)GetValue(InsertCommandProperty);
        set => SetValue(InsertCommandProperty, value);
    }

    /// <summary>True while a drag of a palette item is in progress.</summary>
    public bool IsNativeDragActive { get; private set; }

    /// <summary>Raised when a drag of a palette item has ended, dropped or not.</summary>
    public event EventHandler? NativeDragCompleted;

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        _dragStart = e.GetPosition(this);
    }

    protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (SelectedItem is PaletteItemViewModel item && InsertCommand?.CanExecute(item) == true) InsertCommand.Execute(item);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (e.LeftButton != MouseButtonState.Pressed || _dragStart is not { } start || IsNativeDragActive) return;
        var delta = e.GetPosition(this) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        if (ItemsControl.ContainerFromElement(this, e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: PaletteItemViewModel item }) return;
        _dragStart = null;
        IsNativeDragActive = true;
        try
        {
            DragDrop.DoDragDrop(this, new DataObject(DragFormat, item.Kind), DragDropEffects.Copy);
        }
        finally
        {
            IsNativeDragActive = false;
            NativeDragCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}

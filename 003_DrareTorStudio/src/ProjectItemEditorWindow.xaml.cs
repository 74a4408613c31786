/*
 * A small dialog for entering an item id, name and description. It can lock the id, and it accepts
 * only when both id and name are non-blank. On accept it trims all three into the read-only
 * properties and closes with true, so the properties stay empty until then.
 */
using System.Windows;
using DrareTor.Studio.Services;
using System.Windows.Controls;

namespace DrareTor.Studio;

public partial class ProjectItemEditorWindow : Window
{
    public string ItemId { get; private set; } = string.Empty;
    public string ItemName { get; private set; } = string.Empty;
    public string ItemDescription { get; private set; } = string.Empty;

    public ProjectItemEditorWindow(string title, string id, string name, string description = "", bool idEditable = true)
    {
        InitializeComponent();
        Title = title;
        IdBox.Text = id;
        // A locked id is still checked for blankness in Accept_Click.
        IdBox.IsReadOnly = !idEditable;
        NameBox.Text = name;
        DescriptionBox.Text = description;
    }

    private void Accept_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (string.IsNullOrWhiteSpace(IdBox.Text) || string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show(LocalizationService.Get("ProjectItemEditorInvalid"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ItemId = IdBox.Text.Trim();
        ItemName = NameBox.Text.Trim();
        ItemDescription = DescriptionBox.Text.Trim();
        DialogResult = true;
    }
}

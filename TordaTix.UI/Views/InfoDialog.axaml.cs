/*
 * Avalonia window showing a caption, body text and a labelled button whose click closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TordaTix.UI.Views;

public partial class InfoDialog : Window
{
    public InfoDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs the parameterless constructor first so the named controls exist before their text is
    /// set.
    /// </summary>
    public InfoDialog(string title, string body, string closeLabel) : this()
    {
        Title = title;
        DialogTitleTextBlock.Text = title;
        DialogBodyTextBlock.Text = body;
        CloseDialogButton.Content = closeLabel;
    }

    private void OnCloseDialogClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

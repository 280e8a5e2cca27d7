/*
 * A text prompt that opens with the given text, and once loaded the box takes focus with all of
 * its text selected. Enter or OK sets DialogResult to true, Cancel sets it to false, and Value
 * reads whatever the box holds.
 */
using System.Windows;
using System.Windows.Controls;
using BBoundry.Interop;

namespace BBoundry.Views;

public partial class RenameDialog : Window
{
    public string Value => Input.Text;

    public RenameDialog(string initial)
    {
        InitializeComponent();
        Input.Text = initial;
        // Focus and selection wait for Loaded, when the text box is part of a shown window and can
        // take keyboard focus.
        Loaded += (_, _) =>
        {
            Input.Focus();
            Input.SelectAll();
        };
    }

    private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            DialogResult = true;
            Close();
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

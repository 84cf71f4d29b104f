using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EvlaVio.UI.Controls;

/// <summary>A password box with a toggle that shows the password as plain text while it is pressed in.</summary>
public sealed class RevealPasswordBox : UserControl
{
    private readonly PasswordBox _box = new() { VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _text = new() { Visibility = Visibility.Collapsed, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ToggleButton _toggle = new() { Content = "👁", Width = 28, ToolTip = "Show or hide the password", Focusable = false };

    public RevealPasswordBox()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_toggle, 1);
        grid.Children.Add(_box);
        grid.Children.Add(_text);
        grid.Children.Add(_toggle);
        Content = grid;
        // Focus given to the control (as the window's first focus) goes on to the box being shown.
        Focusable = true;
        IsTabStop = false;

        _box.PasswordChanged += (_, e) => PasswordChanged?.Invoke(this, e);
        // While shown, the text box is the one edited; the password box stays the source of truth.
        _text.TextChanged += (_, _) => { if (_toggle.IsChecked == true) _box.Password = _text.Text; };
        _toggle.Checked += (_, _) => Reveal(true);
        _toggle.Unchecked += (_, _) => Reveal(false);
        GotFocus += (_, e) => { if (e.OriginalSource == this) (_toggle.IsChecked == true ? (Control)_text : _box).Focus(); };
    }

    public event RoutedEventHandler? PasswordChanged;

    public SecureString SecurePassword => _box.SecurePassword;
    public string Password => _box.Password;

    public void Clear()
    {
        _box.Clear();
        _text.Clear();
    }

    private void Reveal(bool show)
    {
        _text.Text = show ? _box.Password : "";
        _text.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _box.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }
}

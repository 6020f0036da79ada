using System.Windows;
using System.Windows.Controls;
using DiskAnalyzer.Views;

namespace DiskAnalyzer.Dialogs;

/// <summary>The little yes/no boxes: a heading, a body and a row of buttons. Modal, as such boxes are.</summary>
public partial class MessageDialog : Window
{
    /// <summary>
    /// Closing the box with the title-bar X, without pressing a button, leaves this as the answer,
    /// even in an OK box.
    /// </summary>
    Answer answer = Answer.Cancel;

    MessageDialog(string title, string heading, string message)
    {
        InitializeComponent();
        Title = title;
        C64Text.Show(HeadingText, heading);
        C64Text.Show(MessageText, message);
        MessageText.Visibility = message.Length > 0
                                     ? Visibility.Visible
                                     : Visibility.Collapsed;
    }

    /// <summary>An OK box.</summary>
    public static void Show(Window? owner, string title, string heading, string message = "")
        => Ask(owner, title, heading, message, "OK", cancel: null);

    /// <summary>
    /// A yes/no box. <paramref name="alternative"/> is the middle button where there is one.
    /// <paramref name="cancel"/> may be <c>null</c> for a choice where there is no such
    /// thing as walking away.
    /// </summary>
    public static Answer Ask(Window? owner, string title, string heading, string message,
                             string confirm, string? alternative = null,
                             string? cancel = "Cancel", bool danger = false)
    {
        var dialog = new MessageDialog(title, heading, message);
        if (owner is null) owner = Application.Current?.MainWindow;
        // WPF refuses an Owner that has not been shown, so a missing or unloaded owner falls back
        // to centring on the screen.
        if (owner is not null && owner.IsLoaded && owner != dialog) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Enter presses Confirm unless the box is dangerous and has a Cancel; Escape presses it
        // only when it is the sole button.
        dialog.AddButton(confirm, Answer.Confirm, danger ? "DangerButtonStyle": "PrimaryButtonStyle",
                         isDefault: !danger || cancel is null, isCancel: cancel is null && alternative is null);
        if (alternative is not null) dialog.AddButton(alternative, Answer.Alternative, "SecondaryButtonStyle");
        // In a dangerous box Enter lands on Cancel, so a stray key press does not confirm.
        if (cancel is not null) dialog.AddButton(cancel, Answer.Cancel, "SecondaryButtonStyle", isDefault: danger, isCancel: true);

        dialog.ShowDialog();
        return dialog.answer;
    }

    void AddButton(string label, Answer value, string style,
                   bool isDefault = false, bool isCancel = false)
    {
        // Only buttons after the first get the 8-pixel gap on the left.
        var button = new Button { Content = label, Style = (Style)FindResource(style), IsDefault = isDefault, IsCancel = isCancel, MinWidth = 88,
                                  Margin    = new Thickness(Buttons.Children.Count == 0 ? 0 : 8, 0, 0, 0) };
        button.Click += (_, _) => { answer = value; Close(); };
        Buttons.Children.Add(button);
        // Focus waits for Loaded, as the button is not yet in a shown window when it is added.
        if (isDefault) Loaded += (_, _) => button.Focus();
    }
}

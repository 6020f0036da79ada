using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskAnalyzer.Views;

/// <summary>
/// A "?" in a small circle, which explains what it stands for when the pointer is
/// over it, so detail that would saturate the window is offered where it is wanted
/// rather than written out. It is hidden while it has no text.
/// </summary>
public sealed class HintMark : Border
{
    public HintMark()
    {
        Width = 15;
        Height = 15;
        // A radius of 8 on a 15 by 15 border makes it a circle.
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        Margin = new Thickness(6, 0, 6, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Background = Brushes.Transparent;
        Cursor = Cursors.Help;
        // A resource reference makes the brush follow a change of theme.
        SetResourceReference(BorderBrushProperty, "MutedTextBrush");

        var mark = new TextBlock { Text = "?", FontSize = 10, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        mark.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        Child = mark;

        // The tip shows after 200 ms, stays up to 60 s, and also shows while the mark is disabled.
        ToolTipService.SetInitialShowDelay(this, 200);
        ToolTipService.SetShowDuration(this, 60000);
        ToolTipService.SetShowOnDisabled(this, true);
        Focusable = false;
        // The change callback does not run for the default value, so the mark is hidden here at
        // the start.
        Update();
    }

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(HintMark), new FrameworkPropertyMetadata(string.Empty,
            (d, _) => ((HintMark)d).Update()));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void Update()
    {
        Visibility = string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible;
        // The tip wraps at 420 wide. Empty text removes the tip.
        ToolTip = string.IsNullOrEmpty(Text) ? null : new TextBlock { Text = Text, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420 };
    }
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DiskAnalyzer.Disks.Cbm;

namespace DiskAnalyzer.Views;

/// <summary>
/// A piece of text that may contain Commodore screen codes, rendering those in C64 Pro
/// Mono and the rest in the surrounding font. The mixed case a disk name needs can only be
/// kept by holding a family with no casing, and C64 Pro Mono is exactly that - but a
/// file lister has names in any case, and switching it wholesale to the C64 font loses
/// the very distinction the listing exists to preserve.
/// </summary>
public static class C64Text
{
    public static FontFamily Font { get; } =
        new(new Uri("pack://application:,,,/DiskAnalyzer;component/"), "./Assets/Fonts/#C64 Pro Mono");

    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(C64Text),
        new PropertyMetadata(null, (d, e) =>
        {
            // On anything other than a TextBlock, the value is stored but nothing is shown.
            if (d is TextBlock block)
            {
                Show(block, (string)e.NewValue);
            }
        }));

    public static bool Holds(string? text) => text is not null && text.Any(Petscii.IsScreen);

    public static void Show(TextBlock block, string? text)
    {
        if (!Holds(text))
        {
            block.Text = text ?? "";
            return;
        }
        // Show may be called again on the same block, so earlier runs are removed first.
        block.Inlines.Clear();
        // Splits the text into maximal runs of one kind: two plain characters then three screen
        // codes give two runs, only the second in the C64 font.
        for (var i = 0; i < text!.Length;)
        {
            var screen = Petscii.IsScreen(text[i]);
            var j = i;
            while (j < text.Length && Petscii.IsScreen(text[j]) == screen)
            {
                j++;
            }
            var run = new Run(text[i..j]);
            if (screen)
            {
                // Plain runs get no font of their own, so they inherit the block's font.
                run.FontFamily = Font;
            }
            block.Inlines.Add(run);
            i = j;
        }
    }

    /// <summary>
    /// Something to put where a name string went. A string when there is nothing to mix,
    /// a <see cref="TextBlock"/> when there is - so a tooltip or cell does not have to know.
    /// </summary>
    public static object Content(string? text)
    {
        if (!Holds(text))
        {
            // A null text comes back as null here.
            return text!;
        }
        var block = new TextBlock();
        Show(block, text);
        return block;
    }

    // ----------------------------------------------------- attached property glue

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);
}

/*
 * Recolours open WPF windows by walking each window's visual tree and replacing solid brushes
 * whose colour is a key in a fixed palette with the mapped teal colour, and can undo that later.
 * Every replaced property's prior local value is recorded per window in one shared static
 * dictionary. Calling Apply with false replays those records in reverse, either clearing or
 * restoring each property. RefreshAllOpenWindows reads the saved layout setting and passes the
 * result to Apply for every open window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Applies the optional teal colour layer to windows and reverts its local overrides.
/// </summary>
internal static class ModernUiThemeService
{
    /// <summary>
    /// Per-window list of the local values the layer has overwritten. An entry exists only while
    /// the layer is on for that window and is removed when the window closes.
    /// </summary>
    private static readonly Dictionary<Window, List<OriginalValue>> Applied = [];

    /// <summary>
    /// Keys are matched by exact Color equality, including alpha, so a colour that differs by a
    /// single channel value is left as it is.
    /// </summary>
    private static readonly IReadOnlyDictionary<Color, Color> Palette = new Dictionary<Color, Color>
    {
        [FromHex("#2563EB")] = FromHex("#0F766E"),
        [FromHex("#1D4ED8")] = FromHex("#0E625D"),
        [FromHex("#1E3A5F")] = FromHex("#102A43"),
        [FromHex("#EFF6FF")] = FromHex("#EAF4F2"),
        [FromHex("#BFDBFE")] = FromHex("#BFDCD5"),
        [FromHex("#F6F7FB")] = FromHex("#F2F6F7"),
        [FromHex("#E2E8F0")] = FromHex("#DFE9E8"),
        [FromHex("#DBEAFE")] = FromHex("#D6ECE7"),
        [FromHex("#E0E7FF")] = FromHex("#E2F2EF"),
        [FromHex("#3730A3")] = FromHex("#14675F"),
        [FromHex("#E9EDF5")] = FromHex("#E4EEED"),
        [FromHex("#D8DEE9")] = FromHex("#D7E1EB"),
        [FromHex("#F8FAFC")] = FromHex("#F8FAFA"),
    };

    /// <summary>Re-applies or removes the optional visual layer for already-open windows.</summary>
    public static void RefreshAllOpenWindows()
    {
        if (Application.Current == null)
        {
            return;
        }

        var modern = IsModernLayout();
        // Cast is needed because Application.Windows is a non-generic collection; the array
        // snapshot is taken before any window is changed.
        foreach (var window in Application.Current.Windows.Cast<Window>().ToArray())
        {
            Apply(window, modern);
        }
    }

    public static bool IsModernLayout() =>
        AppSettings.NormalizeInvoiceFormLayout(AppSettings.Load().InvoiceFormLayout) == "Modern";

    /// <summary>Applies or removes the optional layer without changing bindings or business logic.</summary>
    public static void Apply(Window window, bool modern)
    {
        if (!modern)
        {
            if (!Applied.Remove(window, out var originals))
            {
                return;
            }

            // Undoing in reverse means that, if one element and property were recorded more than
            // once, the earliest record (the pre-layer value) is applied last and wins.
            for (var index = originals.Count - 1; index >= 0; index--)
            {
                var original = originals[index];
                // UnsetValue means there was no local value, so clearing lets the style,
                // inheritance or default supply the colour again instead of pinning the recorded
                // one.
                if (original.Value == DependencyProperty.UnsetValue)
                {
                    original.Element.ClearValue(original.Property);
                }
                else
                {
                    original.Element.SetValue(original.Property, original.Value);
                }
            }

            return;
        }

        // For an already themed window only a new walk is made, so elements added since the last
        // call get recoloured. Existing records are kept and the font is not recorded again, so
        // the saved font stays the pre-layer one.
        if (Applied.TryGetValue(window, out var changes))
        {
            Visit(window, changes);
            return;
        }

        changes = [];
        Visit(window, changes);
        // The font record comes after Visit, so it is restored last, and it is read before the
        // assignment below, so the pre-layer local value is captured.
        changes.Add(new OriginalValue(
            window,
            Control.FontFamilyProperty,
            window.ReadLocalValue(Control.FontFamilyProperty)));
        window.FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        Applied[window] = changes;
        // Removing the entry on close stops the static dictionary from keeping closed windows and
        // their elements alive.
        window.Closed += (_, _) => Applied.Remove(window);
    }

    /// <summary>
    /// Recursively visits the element and every visual descendant, passing each brush property its
    /// type exposes to Change. One element can match several checks; a Window is also a Control, so
    /// its Background is offered twice, and the second call sees the replacement, which is not a
    /// palette key.
    /// </summary>
    private static void Visit(DependencyObject element, List<OriginalValue> changes)
    {
        if (element is Window window)
        {
            Change(window, Control.BackgroundProperty, changes);
        }

        if (element is Control control)
        {
            Change(control, Control.BackgroundProperty, changes);
            Change(control, Control.ForegroundProperty, changes);
            Change(control, Control.BorderBrushProperty, changes);
        }

        if (element is Border border)
        {
            Change(border, Border.BackgroundProperty, changes);
            Change(border, Border.BorderBrushProperty, changes);
        }

        if (element is Panel panel)
        {
            Change(panel, Panel.BackgroundProperty, changes);
        }

        if (element is TextBlock text)
        {
            Change(text, TextBlock.ForegroundProperty, changes);
        }

        if (element is System.Windows.Shapes.Shape shape)
        {
            Change(shape, System.Windows.Shapes.Shape.FillProperty, changes);
            Change(shape, System.Windows.Shapes.Shape.StrokeProperty, changes);
        }

        // VisualTreeHelper accepts only Visual or Visual3D, so any other dependency object ends
        // the descent here.
        if (element is not Visual and not System.Windows.Media.Media3D.Visual3D)
        {
            return;
        }

        var count = VisualTreeHelper.GetChildrenCount(element);
        for (var index = 0; index < count; index++)
        {
            Visit(VisualTreeHelper.GetChild(element, index), changes);
        }
    }

    private static void Change(
        DependencyObject element,
        DependencyProperty property,
        List<OriginalValue> changes)
    {
        // Elements created by a template are left to that template.
        if (element is FrameworkElement frameworkElement &&
            frameworkElement.TemplatedParent != null)
        {
            return;
        }

        // GetValue returns the effective value from any source, so a palette colour supplied by a
        // style is still found and overridden locally. For example, a styled Background of #2563EB
        // gets a local #0F766E brush, and the recorded value is UnsetValue.
        if (element.GetValue(property) is not SolidColorBrush { Color: var color } ||
            !Palette.TryGetValue(color, out var replacement))
        {
            return;
        }

        // The local value is read before SetValue; after SetValue it would return the replacement.
        // A bound or resource-referenced colour is left to its source, which would be cut off.
        var local = element.ReadLocalValue(property);
        if (local is Expression)
        {
            return;
        }

        changes.Add(new OriginalValue(element, property, local));
        // A new brush is created rather than modifying the existing one, which may be shared with
        // other elements or frozen.
        element.SetValue(property, new SolidColorBrush(replacement));
    }

    /// <summary>
    /// ConvertFromString throws on malformed text, so a bad palette entry fails when the class is
    /// first initialised.
    /// </summary>
    private static Color FromHex(string value) =>
        (Color)ColorConverter.ConvertFromString(value);

    /// <summary>
    /// Value holds either the prior local value or DependencyProperty.UnsetValue when none was set.
    /// </summary>
    private sealed record OriginalValue(
        DependencyObject Element,
        DependencyProperty Property,
        object Value);
}

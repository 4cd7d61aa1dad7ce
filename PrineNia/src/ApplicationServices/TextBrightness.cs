/*
 * Dims text and images by one global brightness factor. Initialize installs a coercion on
 * TextBlock foregrounds, so each solid brush is swapped for a cached, frozen copy with its colour
 * channels scaled by Value. Each coerced block is tracked through weak references. Set clamps the
 * factor, notifies image opacity bindings through the shared state object, clears the colour cache
 * and re-coerces every tracked block that is still alive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PrineNia.ApplicationServices;

public static class TextBrightness
{
    /// <summary>
    /// Exposes Value as a bindable property; Refresh raises the change so bound image Opacity reads
    /// the new factor.
    /// </summary>
    public sealed class BrightnessState : INotifyPropertyChanged
    {
        public double Brightness => Value;
        public event PropertyChangedEventHandler? PropertyChanged;
        internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Brightness)));
    }
    public static double Value { get; private set; } = 0.8;
    static readonly BrightnessState state = new();

    /// <summary>
    /// Setting true on an Image binds its Opacity to the current brightness; false removes that
    /// binding; other targets are ignored.
    /// </summary>
    public static readonly DependencyProperty DimImageProperty = DependencyProperty.RegisterAttached("DimImage", typeof(bool), typeof(TextBrightness), new PropertyMetadata(false, (target, e) =>
    {
        if (target is not Image image)
            return;
        if ((bool)e.NewValue)
            BindingOperations.SetBinding(image, UIElement.OpacityProperty, new Binding(nameof(BrightnessState.Brightness)) { Source = state });
        else
            BindingOperations.ClearBinding(image, UIElement.OpacityProperty);
    }));
    static readonly List<WeakReference<TextBlock>> targets = new();
    /// <summary>
    /// Lets each block enter targets once, without keeping the block alive.
    /// </summary>
    static readonly ConditionalWeakTable<TextBlock, object> registered = new();
    /// <summary>
    /// Maps each dimmed brush back to its source, so re-dimming starts from the original colour:
    /// white at 0.8 gives 204, then Set(0.5) yields 127 rather than 102.
    /// </summary>
    static readonly ConditionalWeakTable<SolidColorBrush, SolidColorBrush> originals = new();
    static readonly Dictionary<Color, SolidColorBrush> colors = new();
    static int registrations;
    static bool initialized;

    public static bool GetDimImage(DependencyObject target) => (bool)target.GetValue(DimImageProperty);
    public static void SetDimImage(DependencyObject target, bool value) => target.SetValue(DimImageProperty, value);
    /// <summary>
    /// Non-finite input falls back to 0.8; otherwise limited to 0.3–1, so 1.2 becomes 1.
    /// </summary>
    public static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, 0.3, 1) : 0.8;
    /// <summary>
    /// Rounding to two decimals stops drift; 0.8 brighter gives 0.85, and 1 brighter clamps back to
    /// 1.
    /// </summary>
    public static double Step(double value, bool brighter) => Clamp(Math.Round(value + (brighter ? 0.05 : -0.05), 2));

    public static void Initialize()
    {
        if (initialized)
            return;
        initialized = true;
        TextBlock.ForegroundProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata { CoerceValueCallback = CoerceForeground });
    }

    static object CoerceForeground(DependencyObject target, object value)
    {
        var block = (TextBlock)target;
        if (!registered.TryGetValue(block, out _))
        {
            registered.Add(block, new());
            // Every 256th new block prunes dead references, so the list stays bounded between Set
            // calls.
            if (++registrations % 256 == 0)
                targets.RemoveAll(reference => !reference.TryGetTarget(out _));
            targets.Add(new(block));
        }
        // Gradients and other non-solid brushes pass through undimmed, though the block is still
        // tracked.
        if (value is not SolidColorBrush brush)
            return value;
        if (originals.TryGetValue(brush, out var original))
            brush = original;
        var color = brush.Color;
        if (!colors.TryGetValue(color, out var dimmed))
        {
            // Alpha is kept and channels are truncated: R 200 at 0.8 gives 160.
            dimmed = new(Color.FromArgb(color.A, (byte)(color.R * Value), (byte)(color.G * Value), (byte)(color.B * Value)));
            // Frozen, because one cached brush is shared by every block with the same colour.
            dimmed.Freeze();
            colors.Add(color, dimmed);
            originals.Add(dimmed, brush);
        }
        return dimmed;
    }

    public static void Set(double value)
    {
        Value = Clamp(value);
        state.Refresh();
        // Cached brushes hold the old factor, so the cache must be cleared before re-coercion.
        colors.Clear();
        foreach (var reference in targets.ToArray())
            if (reference.TryGetTarget(out var block))
                block.CoerceValue(TextBlock.ForegroundProperty);
        // Drops references to collected blocks after the pass.
        targets.RemoveAll(reference => !reference.TryGetTarget(out _));
    }
}

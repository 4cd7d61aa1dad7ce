/*
 * Provides localized text, the UI font and font sizes to WPF through one shared binding source.
 * Every bound string converts from TranslationSource.Revision, so SetLanguage, SetFontSize and
 * SetImageFontSize only change static state and call Source.Refresh, and each binding re-reads its
 * value. Text resolves strings from resources in the current language with fallbacks.
 * InitializeFonts hooks Loaded on all elements so that controls and text blocks bind to the shared
 * font, and, where the inherited UseUiFontSize flag is set, to the UI size.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrineNia.ApplicationServices;

/// <summary>
/// A small binding source refreshes every live string, font and font size explicitly
/// after a language or size change.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Single source shared by all bindings; Refresh on it is what makes every bound element
    /// update.
    /// </summary>
    internal static TranslationSource Source { get; } = new();
    // Kept apart from the WPF members so that reading a text does not run their set-up.
    private static class Strings
    {
        internal static readonly ResourceManager Resources = new("Peldevio.UI.Resources.Strings", typeof(Peldevio.UI.DialogStrings).Assembly);
        internal static string Language = DefaultLanguage;
    }
    public const string DefaultLanguage = "ko-KR";
    public static string CurrentLanguage { get => Strings.Language; private set => Strings.Language = value; }
    private static FontFamily uiFont = new("맑은 고딕");
    /// <summary>
    /// Guards InitializeFonts, since registering the class handler twice would run it twice per
    /// element.
    /// </summary>
    private static bool fontsInitialized;
    public static string FontFamilyName => CurrentLanguage == "ko-KR" ? "맑은 고딕" : "MS UI Gothic";

    /// <summary>
    /// Inherited, so setting it on a window or context menu reaches its descendants; each element
    /// whose value changes gets its font size bound to Size.
    /// </summary>
    public static readonly DependencyProperty UseUiFontSizeProperty =
        DependencyProperty.RegisterAttached("UseUiFontSize", typeof(bool), typeof(Localization),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
            (target, _) => { if (target is FrameworkElement element) BindSize(element); }));

    public static void SetUseUiFontSize(DependencyObject target, bool value) => target.SetValue(UseUiFontSizeProperty, value);
    public static bool GetUseUiFontSize(DependencyObject target) => (bool)target.GetValue(UseUiFontSizeProperty);
    public static double UiFontSize { get; private set; } = 14;
    public static double ImageFontSize { get; private set; } = 12;

    public static void SetImageFontSize(double size)
    {
        // Zero, negative, NaN and infinite sizes are rejected; valid sizes are clamped to 10–24,
        // so 30 becomes 24 and 8 becomes 10.
        if (!double.IsFinite(size) || size <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));
        ImageFontSize = Math.Clamp(size, 10, 24);
        Source.Refresh();
    }

    internal static void BindImageFontSize(FrameworkElement target, DependencyProperty property) =>
        BindingOperations.SetBinding(target, property,
            new Binding(nameof(TranslationSource.ImageSize)) { Source = Source });

    public static void SetFontSize(double size)
    {
        if (!double.IsFinite(size) || size <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));
        // Throws when called off the UI thread while an application exists.
        Application.Current?.Dispatcher.VerifyAccess();
        // Only an upper limit applies here: 30 becomes 24, while 9 stays 9.
        UiFontSize = Math.Min(size, 24);
        Source.Refresh();
    }

    private static void BindSize(FrameworkElement target)
    {
        // Only elements that carry the flag are size-bound; others keep their own size.
        if (!GetUseUiFontSize(target)) return;
        // Only Control and TextBlock have a FontSize property that is bound; other elements are
        // skipped.
        DependencyProperty? property = target switch
        {
            Control => Control.FontSizeProperty,
            TextBlock => TextBlock.FontSizeProperty,
            _ => null
        };
        if (property is not null)
            BindingOperations.SetBinding(target, property,
                new Binding(nameof(TranslationSource.Size)) { Source = Source });
    }

    public static void InitializeFonts()
    {
        if (fontsInitialized) return;
        fontsInitialized = true;
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, e) =>
        {
            // Runs only for the element that raised Loaded itself, not for Loaded arriving from
            // another source.
            if (!ReferenceEquals(sender, e.OriginalSource)) return;
            FrameworkElement element = (FrameworkElement)sender;
            // Context menus and secondary windows opt their content into the UI font size; the
            // main window does not, so its size is not bound here. Every loaded element still gets
            // the shared font.
            if (element is ContextMenu || element is Window && !ReferenceEquals(element, Application.Current?.MainWindow))
                SetUseUiFontSize(element, true);
            BindFont(element);
        }));
    }

    internal static void BindMenuFonts(ContextMenu menu)
    {
        // Recurses through nested MenuItems so that submenus also get the flag and the font; items
        // that are not MenuItems are skipped.
        void BindItems(ItemsControl parent)
        {
            SetUseUiFontSize(parent, true);
            BindFont(parent);
            foreach (var item in parent.Items.OfType<MenuItem>())
                BindItems(item);
        }
        BindItems(menu);
    }

    internal static void BindFont(FrameworkElement target)
    {
        BindSize(target);
        DependencyProperty? property = target switch
        {
            Control => Control.FontFamilyProperty,
            TextBlock => TextBlock.FontFamilyProperty,
            _ => null
        };
        if (property is null) return;
        BindingOperations.SetBinding(target, property, new Binding(nameof(TranslationSource.Font)) { Source = Source });
    }

    public static void SetLanguage(string language)
    {
        // Only ja-JP and ko-KR are accepted.
        if (language is not ("ja-JP" or DefaultLanguage)) throw new ArgumentOutOfRangeException(nameof(language));
        Application.Current?.Dispatcher.VerifyAccess();
        CurrentLanguage = language;
        Peldevio.UI.DialogStrings.UICulture = CultureInfo.GetCultureInfo(language);
        // The font is rebuilt from the new language before Refresh, so the Font notification
        // delivers the matching family.
        uiFont = new FontFamily(FontFamilyName);
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(language);
        // Also sets the default for threads created later, not only the calling thread.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;
        Source.Refresh();
    }

    public static string Text(string key, string? fallback = null)
    {
        // Looked up in CurrentLanguage, not the thread's culture, so text follows SetLanguage even
        // on other threads.
        var culture = CultureInfo.GetCultureInfo(CurrentLanguage);
        var value = Strings.Resources.GetString(key, culture);
        // An icon title without its own resource falls back to the menu title,
        // without its shortcut suffix.
        if (value is null && key.StartsWith("IconTitle.", StringComparison.Ordinal))
        {
            // key[10..] strips the 10-character "IconTitle." prefix: "IconTitle.Open" looks up
            // "MenuTitle.Open", and a value like "Open (Ctrl+O)" is cut at the last "(" and
            // trimmed to "Open".
            value = Strings.Resources.GetString("MenuTitle." + key[10..], culture);
            if (value is not null)
            {
                var shortcut = value.LastIndexOf('(');
                if (shortcut >= 0) value = value[..shortcut].TrimEnd();
            }
        }
        // With no resource, the supplied fallback is used, then the key itself, so the result is
        // never null.
        value ??= fallback ?? key;
        // Menu titles mark access keys with "&"; WPF uses "_", so literal
        // underscores are escaped first.
        if (key.StartsWith("MenuTitle.", StringComparison.Ordinal) ||
            key.StartsWith("ROIMenu.", StringComparison.Ordinal))
            value = value.Replace("_", "__").Replace("&", "_");
        return value;
    }

    /// <summary>
    /// The property's current value becomes the fallback, so text already set in XAML stays when
    /// the key has no resource.
    /// </summary>
    public static void Bind(FrameworkElement target, DependencyProperty property, string key) =>
        BindingOperations.SetBinding(target, property, CreateBinding(key, target.GetValue(property)?.ToString()));

    internal static Binding CreateBinding(string key, string? fallback = null, string? argument = null) =>
        new(nameof(TranslationSource.Revision)) { Source = Source, Mode = BindingMode.OneWay, Converter = new TranslationConverter(key, fallback, argument) };

    internal sealed class TranslationSource : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public int Revision { get; private set; }
        public FontFamily Font => uiFont;
        public double Size => UiFontSize;
        public double ImageSize => ImageFontSize;
        public void Refresh()
        {
            // Revision changes on every call so that each binding on it is refreshed; the other
            // three notifications update font and size bindings.
            Revision++;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Font)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Size)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageSize)));
        }
    }

    private sealed class TranslationConverter(string key, string? fallback, string? argument) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = Text(key, fallback);
            // Every "%s" in the text is replaced with the argument.
            return argument is null ? text : text.Replace("%s", argument);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}

/// <summary>Returns an observable source, so {Loc} refreshes after a language change.</summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension(string key) : MarkupExtension
{
    public string? Argument { get; set; }
    /// <summary>
    /// Builds the same Revision binding as Bind, so XAML text also updates on a language change.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Localization.CreateBinding(key, null, Argument).ProvideValue(serviceProvider);
}

/*
 * Holds a keyboard shortcut as a virtual-key code plus Ctrl, Shift and Alt flags. It can be read
 * from and written to XML attributes as 1/0 values, built from a WPF key and modifier state, and
 * shown as text.
 */
using System.Windows.Input;
using System.Xml.Linq;

namespace PrineNia.Menus;

public readonly record struct MenuShortcut(int Key, bool Control, bool Shift, bool Alt)
{
    public static MenuShortcut Read(XElement node)
    {
        // A missing key attribute gives 0, which ToString shows as no shortcut.
        var key = (int?)node.Attribute("key") ?? 0;
        var ctrl = (int?)node.Attribute("ctrl") == 1;
        var shift = (int?)node.Attribute("shift") == 1;
        // Lowercase "alt" wins; "Alt" is read only when "alt" is absent.
        var alt = ((int?)node.Attribute("alt") ?? (int?)node.Attribute("Alt")) == 1;
        return new(key, ctrl, shift, alt);
    }

    public void Write(XElement node)
    {
        node.SetAttributeValue("key", Key);
        node.SetAttributeValue("ctrl", Control ? 1 : 0);
        node.SetAttributeValue("shift", Shift ? 1 : 0);
        node.SetAttributeValue("alt", Alt ? 1 : 0);
        // Drops the capitalized variant so only the lowercase attribute remains after a write.
        node.Attribute("Alt")?.Remove();
    }

    public static MenuShortcut FromKey(System.Windows.Input.Key key, ModifierKeys modifiers) =>
        new(KeyInterop.VirtualKeyFromKey(key), modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Alt));

    /// <summary>
    /// Codes 48–90 (digits and letters) cast straight to characters, so Key 83 with Control gives
    /// "Ctrl+S". Other codes use the WPF Key name.
    /// </summary>
    public override string ToString() =>
        Key is 0 ? "" : $"{(Control ? "Ctrl+" : "")}{(Shift ? "Shift+" : "")}{(Alt ? "Alt+" : "")}{(Key >= 48 && Key <= 90 ? ((char)Key).ToString() : KeyInterop.KeyFromVirtualKey(Key).ToString())}";
}

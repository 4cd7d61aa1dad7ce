/*
 * Holds one menu entry's display, command, toggle and visibility settings, plus its nested child
 * entries. Id and UniqueId are fixed at construction, and the header and icon title start out as
 * the Id. The two visibility values move together only through ShowItem.
 */
using System.Collections.Generic;

namespace PrineNia.Menus;

public sealed class MenuDefinition
{
    public MenuDefinition(string id, string uniqueId)
    {
        Id = id;
        UniqueId = uniqueId;
        Header = id;
        IconTitle = id;
        LegacyIcon = "";
        Group = "";
        ShowCombo = true;
        // Both visibility values start at -1 and have private setters, so ShowItem is the only way
        // to change them, and it always sets both at once.
        ToolbarVisibility = -1;
        ShortcutVisibility = -1;
        // Children has no setter, so callers nest entries by adding to this list.
        Children = new List<MenuDefinition>();
    }

    public string Id { get; }

    public string UniqueId { get; }

    public string Header { get; set; }

    public string IconTitle { get; set; }

    public bool HasCustomIconTitle { get; set; }

    public MenuShortcut? Shortcut { get; set; }

    public int ShortcutOrder { get; set; }

    public string CommandId { get; init; }

    public string LegacyIcon { get; init; }

    public string Group { get; init; }

    public bool IsToggle { get; init; }

    public bool IsChecked { get; set; }

    public bool IsCombo { get; set; }

    public bool ShowCombo { get; set; }

    public int ToolbarOrder { get; set; }

    public int ToolbarVisibility { get; private set; }

    public int ShortcutVisibility { get; private set; }

    public List<MenuDefinition> Children { get; }

    public void ShowItem(int toolbar, int shortcut)
    {
        ToolbarVisibility = toolbar;
        ShortcutVisibility = shortcut;
    }
}

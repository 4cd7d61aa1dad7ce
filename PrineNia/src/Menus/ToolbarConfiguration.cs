/*
 * Loads and saves the per-user toolbar and shortcut layout for the menu definition tree, stored as
 * nested Top/Item/SubItem elements under a MenuParameter root. Read overlays saved values onto
 * definitions that already exist, and CreateDocument merges the current definitions back into the
 * existing file so that elements it does not touch are kept. Select turns the tree into the
 * ordered list of toolbar entries, and combo entries only appear when ComboItems finds at least
 * one visible entry under them.
 */
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace PrineNia.Menus
{
    public static class ToolbarConfiguration
    {
        public static void Read(string path, IReadOnlyList<MenuDefinition> menus)
        {
            // With no saved file, the definitions keep the defaults they were created with.
            if (!File.Exists(path))
            {
                return;
            }

            using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var root = XDocument.Load(reader).Root;

            if (root?.Name != "MenuParameter")
            {
                throw new InvalidDataException(ApplicationServices.Localization.Text("Message.ToolbarRootInvalid"));
            }

            // Only direct children of the root with a recognised tag are matched here, and
            // ReadItems recurses level by level.
            ReadItems(root, menus);
        }

        public static IEnumerable<MenuDefinition> Flatten(IEnumerable<MenuDefinition> menus)
        {
            // Depth-first pre-order: each menu comes before its own descendants, so a tree A(A1),
            // B yields A, A1, B.
            return menus.SelectMany(menu => new[] { menu }.Concat(Flatten(menu.Children)));
        }

        public static XDocument CreateDocument(string path, IReadOnlyList<MenuDefinition> menus)
        {
            XDocument document;
            if (File.Exists(path))
            {
                // DTD processing is prohibited and no resolver is set, so the file cannot pull in
                // external entities.
                using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                document = XDocument.Load(reader);
                if (document.Root?.Name != "MenuParameter")
                {
                    throw new InvalidDataException("Invalid ViewerMenu.xml");
                }
            }
            else
            {
                // With no file yet, an empty root is created and every node is added by
                // WriteItems.
                document = new(new XElement("MenuParameter"));
            }

            WriteItems(document.Root!, menus, "Top");
            return document;
        }

        /// <summary>
        /// Takes each child followed by that child's own children, one level deeper only, then
        /// keeps the visible ones; children A(A1, A2) and B give A, A1, A2, B before filtering.
        /// </summary>
        public static IEnumerable<MenuDefinition> ComboItems(MenuDefinition menu) =>
            menu.Children.SelectMany(child => child.Children.Prepend(child)).Where(child => child.ToolbarVisibility > 0);

        /// <summary>
        /// OrderBy is a stable sort, so entries with the same ToolbarOrder keep their tree order.
        /// </summary>
        public static IReadOnlyList<MenuDefinition> Select(IReadOnlyList<MenuDefinition> menus) =>
            GetToolbarItems(menus).OrderBy(item => item.ToolbarOrder).ToArray();

        internal static void ReadItems(XElement parent, IReadOnlyList<MenuDefinition> definitions)
        {
            foreach (var node in parent.Elements().Where(e => e.Name.LocalName is "Top" or "Item" or "SubItem"))
            {
                // Ids are looked up only among the definitions at the current level. A node with
                // an unknown id is skipped along with its whole subtree.
                var menu = definitions.FirstOrDefault(m => m.Id == (string?)node.Attribute("id"));
                if (menu is null)
                {
                    continue;
                }

                var iconTitle = (string?)node.Attribute("iconTitle");
                if (iconTitle is not null)
                {
                    menu.IconTitle = iconTitle;
                    menu.HasCustomIconTitle = true;
                }

                menu.Shortcut = MenuShortcut.Read(node);
                var show = node.Element("ShowItem");
                // A missing ShowItem element or attribute keeps the definition's current value
                // instead of resetting it.
                menu.ShowItem((int?)show?.Attribute("toolbar1") ?? menu.ToolbarVisibility, (int?)show?.Attribute("shortcut") ?? menu.ShortcutVisibility);
                var order = node.Element("OrderItem");
                menu.ToolbarOrder = (int?)order?.Attribute("toolbar1") ?? menu.ToolbarOrder;
                menu.ShortcutOrder = (int?)order?.Attribute("shortcut") ?? menu.ShortcutOrder;
                ReadItems(node, menu.Children);
            }
        }

        internal static void WriteItems(XElement parent, IEnumerable<MenuDefinition> items, string tag)
        {
            foreach (var menu in items)
            {
                // An existing node with the same tag and id is updated in place, so attributes and
                // child elements not written below survive the round trip.
                var node = parent.Elements(tag).FirstOrDefault(e => (string?)e.Attribute("id") == menu.Id);
                if (node is null)
                {
                    node = new(tag, new XAttribute("id", menu.Id));
                    parent.Add(node);
                }

                (menu.Shortcut ?? default).Write(node);
                // Setting the value to null removes the attribute, so a title that is not custom
                // is not stored.
                node.SetAttributeValue("iconTitle", menu.HasCustomIconTitle ? menu.IconTitle : null);
                var show = node.Element("ShowItem");
                if (show is null) { show = new("ShowItem"); node.Add(show); }
                show.SetAttributeValue("toolbar1", (int)menu.ToolbarVisibility);
                show.SetAttributeValue("shortcut", (int)menu.ShortcutVisibility);
                var order = node.Element("OrderItem");
                if (order is null) { order = new("OrderItem"); node.Add(order); }
                order.SetAttributeValue("toolbar1", menu.ToolbarOrder);
                order.SetAttributeValue("shortcut", menu.ShortcutOrder);
                // Tags go Top, then Item, then SubItem, and every deeper level also uses SubItem;
                // ReadItems accepts all three at any depth.
                WriteItems(node, menu.Children, tag == "Top" ? "Item" : "SubItem");
            }
        }

        internal static IEnumerable<MenuDefinition> GetToolbarItems(IEnumerable<MenuDefinition> items, bool comboParent = false)
        {
            foreach (var item in items)
            {
                // Items inside a combo are never listed on their own. A combo is listed only when
                // it is visible and ComboItems finds at least one visible entry.
                if (!comboParent && item.ToolbarVisibility > 0 && (!item.IsCombo || ComboItems(item).Any()))
                {
                    yield return item;
                }

                // Once comboParent is true it stays true for the whole subtree, so nothing below a
                // combo is yielded.
                foreach (var child in GetToolbarItems(item.Children, comboParent || item.IsCombo))
                {
                    yield return child;
                }
            }
        }
    }
}

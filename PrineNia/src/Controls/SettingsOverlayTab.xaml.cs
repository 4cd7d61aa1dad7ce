/*
 * Edits the overlay text layout stored per SOP class and per corner position. It loads an
 * OverlayEditor from the user's and the bundled Overlay.xml, and fills the SOP list and the tag
 * tree from an IOD catalog. The preview is rebuilt from the editor's XML every time: each Element
 * child of the chosen position becomes a token, and a "cr" value other than "0" ends its row. Tags
 * come in by double-click or by dragging from the tree, and tokens are reordered by dragging.
 * Every edit calls editor.Changed and keeps a limit of 10 rows.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.KDicom;
using PrineNia.Settings;

namespace PrineNia.Controls
{
    public partial class SettingsOverlayTab
    {
        /// <summary>
        /// Same order as the PositionSelector entries built in LoadSettings, so the selected index
        /// picks the matching code.
        /// </summary>
        private static readonly string[] Positions = ["LT", "RT", "LB", "RB"];

        private PrineNia.Imaging.OverlayEditor? editor;
        private PrineNia.Imaging.IodDefinition? loadedSop;
        private List<PreviewToken> tokens = [];
        private PreviewToken? selected;
        private Point dragStart;
        /// <summary>
        /// SelectionChanged returns early until this is true; it is set just before the first
        /// selector indexes are assigned.
        /// </summary>
        private bool ready;

        public bool ChangesSaved { get; private set; }

        public SettingsOverlayTab()
        {
            InitializeComponent();
        }

        public void LoadSettings(PrineNiaSettings settings)
        {
            try
            {
                editor = new PrineNia.Imaging.OverlayEditor(Path.Combine(settings.GetPathUserSetting(), "Overlay.xml"), Path.Combine(AppContext.BaseDirectory, "DefaultSettings", "Overlay.xml"));
                var iods = Path.Combine(settings.ApplicationDirectory, "def");

                // Falls back to the bundled Def folder when the application's def folder is
                // absent.
                if (!Directory.Exists(iods))
                {
                    iods = Path.Combine(AppContext.BaseDirectory, "DefaultSettings", "Def");
                }

                SopSelector.ItemsSource = PrineNia.Imaging.IodCatalog.Load(iods);
                PositionSelector.ItemsSource = new[] { "LeftTop", "RightTop", "LeftBottom", "RightBottom" }.Select(x => Localization.Text("PreferenceOverlay." + x)).ToArray();
                ready = true;
                PositionSelector.SelectedIndex = 0;
                SopSelector.SelectedIndex = 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or FormatException)
            {
                IsEnabled = false;
                MessageBox.Show(ex.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string? SelectedSopUid => (SopSelector.SelectedItem as PrineNia.Imaging.IodDefinition)?.Uid;
        /// <summary>
        /// Clamp turns -1 (no selection) into 0, so the position falls back to "LT".
        /// </summary>
        private string Position => Positions[Math.Clamp(PositionSelector.SelectedIndex, 0, 3)];

        /// <summary>
        /// Without an editor, only saveOthers runs, and its false result becomes a fixed error
        /// message. With an editor, the callback goes to editor.Save, and ChangesSaved is read from
        /// IsDirty afterwards.
        /// </summary>
        public bool SaveChanges(Func<bool> saveOthers, out string? error)
        {
            try
            {
                if (editor is null)
                {
                    if (!saveOthers())
                    {
                        error = "Settings save failed.";
                        return false;
                    }
                }
                else
                {
                    editor.Save(saveOthers);
                    ChangesSaved = editor.IsDirty;
                }

                error = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                error = ex.Message;
                return false;
            }
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ready || SopSelector.SelectedItem is not PrineNia.Imaging.IodDefinition sop)
            {
                return;
            }

            // The tag tree is re-read only when the SOP changes; a change of position alone keeps
            // the loaded tree.
            if (loadedSop != sop)
            {
                TagTree.ItemsSource = PrineNia.Imaging.IodCatalog.Read(sop);
                loadedSop = sop;
            }

            RefreshPreview();
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            if (editor is null || SelectedSopUid is not { } sop)
            {
                return;
            }

            editor.Reset(sop);
            RefreshPreview();
        }

        /// <summary>
        /// Starts with one empty row, and each element ends its row unless cr is "0" (a missing cr
        /// also ends it). Example: cr 0,1,1 gives rows [a,b], [c] and a trailing empty row.
        /// </summary>
        private void RefreshPreview(XElement? selection = null)
        {
            tokens = [];
            var rows = new List<List<PreviewToken>>();
            var row = new List<PreviewToken>();
            rows.Add(row);
            // With no SOP selected, an empty uid is passed.
            var positionElement = editor?.Position(SelectedSopUid ?? "", Position);
            foreach (var element in positionElement?.Elements("Element") ?? [])
            {
                var token = new PreviewToken(element);
                tokens.Add(token);
                row.Add(token);

                if ((string?)element.Attribute("cr") != "0")
                {
                    row = [];
                    rows.Add(row);
                }
            }

            PreviewRows.ItemsSource = rows;
            // Matches by XElement reference; a null selection leaves nothing selected.
            Select(tokens.FirstOrDefault(t => t.Element == selection));
        }

        private void Select(PreviewToken? token)
        {
            foreach (var item in tokens)
            {
                item.Selected = item == token;
            }

            selected = token;
            EditFields.IsEnabled = ApplyButton.IsEnabled = DeleteButton.IsEnabled = token is not null;
            Prefix.Text = (string?)token?.Element.Attribute("prefix") ?? "";
            Suffix.Text = (string?)token?.Element.Attribute("suffix") ?? "";
            // Splits the 32-bit tag into group and element, e.g. 0x00281050 gives "0x0028,0x1050".
            TagText.Text = token is null ? "" : $"0x{token.Tag >> 16:X4},0x{token.Tag & 0xffff:X4}";
            NewLine.IsChecked = token is not null && (string?)token.Element.Attribute("cr") != "0";
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (selected is null || editor is null)
            {
                return;
            }

            var element = selected.Element;
            var newLine = NewLine.IsChecked == true;
            // The limit is checked only when a row-continuing element would start ending a row;
            // LineCount at 10 means this would make an eleventh row.
            if (newLine && (string?)element.Attribute("cr") == "0" && LineCount() >= 10)
            {
                LimitMessage();
                return;
            }

            element.SetAttributeValue("prefix", Prefix.Text);
            element.SetAttributeValue("suffix", Suffix.Text);
            element.SetAttributeValue("cr", newLine ? "1" : "0");
            editor.Changed();
            RefreshPreview(element);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (selected is null || editor is null)
            {
                return;
            }

            // If the deleted element ended a row, its previous sibling takes over that role.
            // Otherwise the next row would merge into this one: [a(0), b(1)], [c] becomes [a],
            // [c].
            if ((string?)selected.Element.Attribute("cr") != "0")
            {
                selected.Element.ElementsBeforeSelf().LastOrDefault()?.SetAttributeValue("cr", "1");
            }

            selected.Element.Remove();
            editor.Changed();
            RefreshPreview();
        }

        /// <summary>
        /// Counts the elements whose cr is not "0", which is the number of non-empty preview rows.
        /// </summary>
        private int LineCount() => tokens.Count(t => (string?)t.Element.Attribute("cr") != "0");

        private void LimitMessage() => MessageBox.Show(Localization.Text("Message.OverlayRowLimit"), "PrineNia");

        private void TreeDown(object sender, MouseButtonEventArgs e) => dragStart = e.GetPosition(this);
        private void TreeMove(object sender, MouseEventArgs e)
        {
            // The pointer must move at least 5 units from the press point before a drag starts, so
            // a plain click or double-click does not start one.
            if (e.LeftButton != MouseButtonState.Pressed || (e.GetPosition(this) - dragStart).Length < 5)
            {
                return;
            }

            if (TagTree.SelectedItem is not PrineNia.Imaging.IodNode { Tag: { } tag })
            {
                return;
            }

            DragDrop.DoDragDrop(TagTree, new DataObject("PrineNia.OverlayTag", tag), DragDropEffects.Copy);
        }

        private void TreeDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (TagTree.SelectedItem is PrineNia.Imaging.IodNode { Tag: { } tag })
            {
                // With no target and insertion 0, the tag is appended as the last element and ends
                // a row.
                Insert(tag, null, null, 0);
            }
        }

        private void TokenDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: PreviewToken token })
            {
                return;
            }

            Select(token);
            dragStart = e.GetPosition(this);
            // Marked handled so that the press is not handled again higher up the tree.
            e.Handled = true;
        }

        private void TokenMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || (e.GetPosition(this) - dragStart).Length < 5 || selected is null)
            {
                return;
            }

            // The XElement itself is carried, so the drop moves this node instead of copying it.
            DragDrop.DoDragDrop(sender as DependencyObject ?? this, new DataObject("PrineNia.OverlayElement", selected.Element), DragDropEffects.Move);
        }

        private void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            // An element being moved takes precedence over a tag from the tree.
            e.Effects = e.Data.GetDataPresent("PrineNia.OverlayElement") ? DragDropEffects.Move : e.Data.GetDataPresent("PrineNia.OverlayTag") ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnPreviewDrop(object sender, DragEventArgs e)
        {
            // Walks up the visual tree from the element under the pointer to the first one whose
            // DataContext is a token. If there is none, source ends null, insertion stays 0 and
            // the drop appends.
            var source = e.OriginalSource as FrameworkElement;
            while (source is not null && source.DataContext is not PreviewToken)
            {
                source = VisualTreeHelper.GetParent(source) as FrameworkElement;
            }

            var target = source?.DataContext as PreviewToken;
            var insertion = 0;
            if (source is FrameworkElement item)
            {
                // Within 20 units of the left edge means insertion 1; within 20 units of the right
                // edge means insertion 2.
                if (e.GetPosition(item).X < 20)
                {
                    insertion = 1;
                }
                else if (e.GetPosition(item).X > item.ActualWidth - 20)
                {
                    insertion = 2;
                }
            }

            if (e.Data.GetData("PrineNia.OverlayTag") is uint tag)
            {
                Insert(tag, null, target?.Element, insertion);
            }
            else if (e.Data.GetData("PrineNia.OverlayElement") is XElement moving)
            {
                Insert(0, moving, target?.Element, insertion);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Insertion 0 puts the element before the target as a row of its own (cr "1"). Insertion 1
        /// puts it before the target on the same row (cr "0"). Insertion 2 puts it after the target
        /// and takes over the target's cr. Without a target, the element is appended.
        /// </summary>
        private void Insert(uint tag, XElement? moving, XElement? target, int insertion)
        {
            if (editor is null || SelectedSopUid is not { } uid)
            {
                return;
            }

            // A position can only be edited once an entry for the SOP exists in the editor.
            if (editor.Sop(uid) is null)
            {
                MessageBox.Show(Localization.Text("Message.OverlayDefaultRequired"), "PrineNia");
                return;
            }

            // Dropping a token onto itself changes nothing.
            if (moving is not null && moving == target)
            {
                return;
            }

            var position = editor.EnsurePosition(uid, Position);
            // A detached copy of the position, taken before any change, so the rows can be
            // restored if the limit is exceeded.
            var undo = new XElement(position);
            var element = moving ?? new XElement("Element", new XAttribute("tag", tag.ToString("X8")));
            // Same row hand-off as in Delete_Click, done before the element leaves its old place.
            if (moving is not null && (string?)moving.Attribute("cr") != "0")
            {
                moving.ElementsBeforeSelf().LastOrDefault()?.SetAttributeValue("cr", "1");
            }

            moving?.Remove();
            if (target is not null && insertion == 2)
            {
                // A target without a cr counts as ending its row. The element inherits that
                // ending, and the target then continues onto the element.
                element.SetAttributeValue("cr", (string?)target.Attribute("cr") ?? "1");
                target.SetAttributeValue("cr", "0");
                target.AddAfterSelf(element);
            }
            else
            {
                element.SetAttributeValue("cr", insertion == 1 ? "0" : "1");
                if (target is not null)
                {
                    target.AddBeforeSelf(element);
                }
                else
                {
                    position.Add(element);
                }
            }

            // More than 10 row-ending elements undoes the whole edit, including a move, by
            // swapping the snapshot in for the position.
            if (position.Elements("Element").Count(x => (string?)x.Attribute("cr") != "0") > 10)
            {
                position.ReplaceWith(undo);
                RefreshPreview();
                LimitMessage();
                return;
            }

            editor.Changed();
            RefreshPreview(element);
        }

        /// <summary>
        /// Parses the "tag" attribute as hex, so a missing or malformed tag gives 0. Display is
        /// fixed when the token is built, which is why every edit rebuilds the tokens through
        /// RefreshPreview.
        /// </summary>
        public sealed class PreviewToken : INotifyPropertyChanged
        {
            private bool selected;

            public PreviewToken(XElement element)
            {
                Element = element;
                uint.TryParse((string?)element.Attribute("tag"), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var tag);
                Tag = tag;
                var name = KDicomQuery.Default.GetName((ushort)(tag >> 16), (ushort)tag, "Unknown");
                Display = (string?)element.Attribute("prefix") + "[" + name + "]" + (string?)element.Attribute("suffix");
            }

            public XElement Element { get; }
            public uint Tag { get; }
            public string Display { get; }
            /// <summary>
            /// Raises PropertyChanged on every set, even when the value is unchanged.
            /// </summary>
            public bool Selected { get => selected; set { selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); } }
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}

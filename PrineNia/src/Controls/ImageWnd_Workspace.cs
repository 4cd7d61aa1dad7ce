/*
 * Saves the layout as a Palette XML element with one Pane per grid cell, and turns such an element
 * back into a StartupLayout. OpenLayoutAsync calls SetViewLayout before ApplyWorkspaceGeometry.
 * That order is needed: SetViewLayout resets spans and sizes, and the geometry then applies saved
 * star sizes and merges linked cells into their root pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;
namespace PrineNia.Controls;

public partial class ImageWnd
{
    /// <summary>
    /// True once no pane is still loading workspace data.
    /// </summary>
    internal bool WorkspaceReady => views.All(view => !view.IsWorkspaceLoading);
    internal XElement SaveWorkspace()
    {
        // Leaves expanded mode before saving. Each pane records its column as x, its row as y, and
        // equal width and height fractions.
        RestoreImages();
        var palette = new XElement("Palette", new XAttribute("row", LayoutRows), new XAttribute("col", LayoutColumns));
        for (int i = 0; i < LayoutRows * LayoutColumns; i++)
        {
            viewStudies.TryGetValue(views[i], out var study);
            var pane = views[i].SaveWorkspacePane(i % LayoutColumns, i / LayoutColumns, study, 1.0 / LayoutColumns, 1.0 / LayoutRows);
            // Saved sizes, seed and link are copied from the matching cell of the applied
            // workspace. After any layout change workspaceGeometry is null and nothing is copied.
            var geometry = workspaceGeometry?.Elements("Pane").FirstOrDefault(p => WorkspaceXml.Integer(p, "x") == i % LayoutColumns && WorkspaceXml.Integer(p, "y") == i / LayoutColumns);
            if (geometry is not null)
                foreach (string name in new[] { "percentH", "percentV", "seed", "link" })
                    if (geometry.Attribute(name) is { } attribute) pane.SetAttributeValue(name, attribute.Value);
            palette.Add(pane);
        }
        return palette;
    }
    internal static StartupLayout ReadWorkspaceLayout(XElement palette, IReadOnlyList<EnStudy> studies)
    {
        int rows = WorkspaceXml.Integer(palette, "row"), columns = WorkspaceXml.Integer(palette, "col");
        var assignments = new List<ViewAssignment>();
        foreach (var pane in palette.Elements("Pane"))
        {
            // Linked panes are only part of a merged cell and hold no images of their own. Panes
            // with an unknown study, or with no matching images, are skipped too.
            if (WorkspaceXml.Integer(pane, "link", -1) != -1) continue;
            var study = studies.FirstOrDefault(s => s.StudyUid == (string?)pane.Element("Study"));
            if (study is null) continue;
            // If instance UIDs repeat, the first image is kept. Unknown UIDs drop out through
            // OfType.
            var byUid = study.Series.SelectMany(s => s.Images).GroupBy(i => i.InstanceUid).ToDictionary(g => g.Key, g => g.First());
            var selected = pane.Elements("Image")
                .Select(n => byUid.GetValueOrDefault((string?)n.Attribute("uid") ?? ""))
                .OfType<EnImage>().Distinct().ToArray();
            if (selected.Length == 0) continue;
            // Pane index is y * columns + x; for example with 3 columns, x 1 and y 2 give 7.
            assignments.Add(new ViewAssignment(WorkspaceXml.Integer(pane, "y") * columns + WorkspaceXml.Integer(pane, "x"),
                WorkspaceXml.Integer(pane, "row", 1), WorkspaceXml.Integer(pane, "col", 1), selected) {
                Study = study, Workspace = pane });
        }
        return new StartupLayout(rows, columns, assignments) { WorkspacePalette = palette };
    }
    private void ApplyWorkspaceGeometry(XElement? palette)
    {
        if (palette is null) return;
        // Keeps a deep copy, so SaveWorkspace can later read the applied geometry.
        workspaceGeometry = new XElement(palette);
        foreach (var pane in palette.Elements("Pane"))
        {
            int x = WorkspaceXml.Integer(pane, "x"), y = WorkspaceXml.Integer(pane, "y");
            int index = y * LayoutColumns + x;
            double widthPercent = WorkspaceXml.Number(pane, "percentH"), heightPercent = WorkspaceXml.Number(pane, "percentV");
            // Column widths come only from panes in row 0 and row heights only from panes in
            // column 0. Values of zero or less keep the equal star size.
            if (y == 0 && widthPercent > 0) ViewGrid.ColumnDefinitions[x].Width = new GridLength(widthPercent, GridUnitType.Star);
            if (x == 0 && heightPercent > 0) ViewGrid.RowDefinitions[y].Height = new GridLength(heightPercent, GridUnitType.Star);
            int link = WorkspaceXml.Integer(pane, "link", -1);
            // A linked pane widens its root's spans to reach its own cell and is then collapsed.
            // Example with 2 columns: link 0 and x 1, y 0 give the root a column span of 2 and
            // hide views[1]. Links outside the layout are ignored.
            if (link < 0 || link >= LayoutRows * LayoutColumns) continue;
            int rootX = link % LayoutColumns, rootY = link / LayoutColumns;
            Grid.SetColumnSpan(views[link], Math.Max(Grid.GetColumnSpan(views[link]), x - rootX + 1));
            Grid.SetRowSpan(views[link], Math.Max(Grid.GetRowSpan(views[link]), y - rootY + 1));
            views[index].Visibility = Visibility.Collapsed;
        }
        ViewGrid.UpdateLayout();
    }
    internal Task LoadWorkspaceAsync(StartupLayout layout, CancellationToken token) => OpenLayoutAsync(layout, token);
}

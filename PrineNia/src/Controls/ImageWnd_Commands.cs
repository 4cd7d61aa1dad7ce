using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using PrineNia.Imaging;
namespace PrineNia.Controls;

/// <summary>
/// The menu and toolbar commands of the main window, each joined to the member that does the work.
/// </summary>
public partial class ImageWnd
{
    public int RowCount => LayoutRows;
    public int ColumnCount => LayoutColumns;

    /// <summary>
    /// Applies the colour table of a .lut file, given by its path below the program folder. An
    /// empty name takes the colour table off. Menu clicks cannot await, so TopBar.Run shows a
    /// failure to the user.
    /// </summary>
    public void SetColorLutFile(string file) => TopBar.Run(() =>
    {
        ColorLookupTable? lut = null;
        if (file.Length > 0 && Application.Current is App app)
            lut = ColorLookupTable.Read(Path.Combine(app.Settings.ApplicationDirectory, file));
        return SetColorLutAsync(lut);
    });

    public void ApplyImageFilter(ImageFilterKind filter) => TopBar.Run(() => ApplyFilterAsync(filter));

    /// <summary>Takes the last filter step off again.</summary>
    public void Undo() => TopBar.Run(() => ApplyFilterAsync(null));

    /// <summary>
    /// The main window keeps the settings of every tool (MainWindow.DrawingButtons,
    /// MeasurementModes, PaneCommands, ToolActions: ImageWndScope.Apply*Mode,
    /// PaneContext.EnableAngleDrawing, Button*_Click, LineToolAction, RoiToolAction); these commands hand
    /// the choice to its ApplyImageTool overloads for a MouseAction, an area shape (roi true for
    /// an ROI), a text kind and a marking kind.
    /// </summary>
    private MainWindow? ToolHost => Window.GetWindow(this) as MainWindow;

    public void SetActiveMouseAction(MouseAction action) => ToolHost?.ApplyImageTool(this, action);

    public void AddAreaAnnotation(AreaShape shape) => ToolHost?.ApplyImageTool(this, shape, false);
    public void StartRoiAnnotation(AreaShape shape) => ToolHost?.ApplyImageTool(this, shape, true);

    /// <summary>
    /// The text kind sets the letter size of new text: large is a title, medium a description and
    /// small plain text.
    /// </summary>
    public void AddTextAnnotation(TextSize size) => ToolHost?.ApplyImageTool(this, size switch
    {
        TextSize.Large => TextAnnotationKind.Title,
        TextSize.Medium => TextAnnotationKind.Description,
        _ => TextAnnotationKind.Text
    });
    public void AddTextArrowAnnotation() => ToolHost?.ApplyImageTool(this, TextAnnotationKind.Arrow);

    public void AddLineMarking() => ToolHost?.ApplyImageTool(this, MarkingKind.Line);
    public void AddArrowMarking() => ToolHost?.ApplyImageTool(this, MarkingKind.Arrow);
    public void AddCrossMarking() => ToolHost?.ApplyImageTool(this, MarkingKind.Cross);
    public void AddRectangleMarking() => ToolHost?.ApplyImageTool(this, MarkingKind.Rectangle);
    public void AddEllipseMarking() => ToolHost?.ApplyImageTool(this, MarkingKind.Ellipse);
}

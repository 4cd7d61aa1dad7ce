namespace DCMViewer;

/// <summary>The viewer's name for Bunny's dark window (008 DarkWindow.cs, compiled in here too).</summary>
public class DarkWindow : Bunny.DarkWindow;

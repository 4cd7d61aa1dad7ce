namespace DCMViewer;

/// <summary>The viewer's name for Bunny's dark window (Bunny/src/DarkWindow.cs, compiled in here too).</summary>
public class DarkWindow : Bunny.DarkWindow;

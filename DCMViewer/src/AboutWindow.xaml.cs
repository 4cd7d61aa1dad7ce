namespace DCMViewer;

/// <summary>Shows application details; Close is the cancel button, which ends the dialog.</summary>
public partial class AboutWindow : DarkWindow
{
    public AboutWindow() => InitializeComponent();
}

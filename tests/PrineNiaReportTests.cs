using PrineNia.Integration;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// The main window's report command: PacsReport loads ViewerPluginInterface.dll from the program
/// folder (here the stand-in of stubs/ViewerPluginInterface, built by the build beside the tests)
/// and asks it for the study's report.
/// </summary>
public class PrineNiaReportTests
{
    [Fact]
    public void AsksThePluginForTheStudysReport()
    {
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "ViewerPluginInterface.dll")));
        // The stand-in holds no reports, so the study the plug-in finds no entry for has none.
        Assert.False(PacsReport.Show(new EnStudy { StudyUid = "1.2.826.0.1.3680043.2.1125.1.2" }));
    }
}

using Peldevio.Startup;
using PrineNia.ApplicationServices;
using PrineNia.Settings;
using PrineNia.Stubs;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// The viewer's start: launch options and the start-parameter XML (as App.OnStartup reads them),
/// the resident hand-over between two starts, and the licence sign-in against the stand-in server.
/// Paths are passed relative, because arguments that begin with '/' are options.
/// </summary>
public sealed class PrineNiaStartTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("prinenia-start-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    string Xml(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return Path.GetRelativePath(Environment.CurrentDirectory, path);
    }

    const string Start = """
        <ViewerParameter Version="1" UserID="u1" UserName="Reader" LicenseKey="UNREGISTERED-KEY" MonitorCount="2">
          <Authority><SaveWorkspace>True</SaveWorkspace><PatientMask>False</PatientMask></Authority>
          <Study UID="1.2.3" Type="Main" StudyID="7">
            <Info><StudyDate>20240131</StudyDate><PatientID>ID42</PatientID><PatientName>Doe^John</PatientName></Info>
            <Series UID="1.2.3.1" ImageLayoutX="2" SortDirection="Asc">
              <Image>C:\images\1.2.3.1.1.dcm</Image>
              <Image>C:\images\1.2.3.1.2.dcm</Image>
            </Series>
          </Study>
          <Study UID="1.2.4" Type="Prev"><Series UID="1.2.4.1"><Image>C:\images\1.2.4.1.1.dcm</Image></Series></Study>
          <HangingProtocol>
            <UserMonitor MonitorIndex="1" PaneLayoutColCount="2" PaneLayoutRowCount="1">
              <Pane LocationX="1" LocationY="0" ImageLayoutX="1" ImageLayoutY="1" Zoom="150">
                <Series UID="1.2.3.1"><Image>C:\images\1.2.3.1.2.dcm</Image></Series>
              </Pane>
            </UserMonitor>
          </HangingProtocol>
          <Workspace><FileName>ws.xml</FileName></Workspace>
        </ViewerParameter>
        """;

    [Fact]
    public void ReadsLaunchOptionsAndStartXml()
    {
        string xml = Xml("start.xml", Start);
        string[] args = [xml, "/resident=R1", "-pos=-10,20", "/size=800,600", "/unknown"];
        var context = StartupContext.Read(args);

        Assert.Equal(new LaunchOptions(Path.GetFullPath(xml), "R1", new WindowBounds(-10, 20, 790, 620)), context.Options);
        // Arguments() gives the full path, which here begins with '/' (an option), so the
        // round trip is checked without it.
        var moved = context.Options with { XmlPath = null };
        Assert.Equal(moved, LaunchOptions.Parse(moved.Arguments()));
        var p = context.Parameter;
        Assert.True(p.IsLoaded);
        Assert.Null(p.LastError);
        Assert.Empty(p.Warnings);
        Assert.Equal(("u1", "UNREGISTERED-KEY", 2, true, false), (p.UserId, p.LicenseKey, p.MonitorCount, p.AtSaveWorkspace, p.AtPatientMask));
        var study = Assert.Single(p.Studies);
        Assert.Same(study, p.MainStudy);
        Assert.Equal("1.2.4", p.PreviousStudy?.StudyUid);
        Assert.Equal(("Doe^John", "2024/01/31", 7), (study.PatientName, study.StudyDate, study.StudyId));
        // PatientMask False hides the patient's identity, in the window title too.
        Assert.DoesNotContain("ID42", PrineNia.ViewModels.PatientInfo.FormatTitle(study, p.AtPatientMask, 0));
        var series = Assert.Single(study.Series);
        Assert.Equal((2, SortDirection.Ascending), (series.ImageLayoutX, series.SortDirection));
        Assert.Equal(["1.2.3.1.1", "1.2.3.1.2"], series.Images.Select(i => i.InstanceUid));
        var pane = Assert.Single(Assert.Single(p.Monitors).Panes);
        Assert.Same(study, pane.Study);
        var shown = Assert.Single(Assert.Single(pane.Series).Images);
        Assert.Same(series.Images[1], shown);
        Assert.Equal(150, shown.ZoomScale);
        Assert.Equal("ws.xml", p.Workspace);
    }

    [Fact]
    public void BadStartXmlGivesWarningsOrLastError()
    {
        // A pane naming a series and an image the studies don't hold still loads, with warnings.
        var parameter = new StartParameter();
        var options = LaunchOptions.Parse([Xml("layout.xml", """
            <ViewerParameter>
              <Study UID="1" Type="Main"><Series UID="1.1"><Image>C:\a\1.1.1.dcm</Image></Series></Study>
              <HangingProtocol><UserMonitor MonitorIndex="1"><Pane>
                <Series UID="9.9" />
                <Series UID="1.1"><Image>C:\a\other.dcm</Image></Series>
              </Pane></UserMonitor></HangingProtocol>
            </ViewerParameter>
            """)]);
        Assert.True(StartupContext.ReadParameter(options, parameter));
        Assert.Equal([StartupText.Get("Message.LayoutSeriesMissing"), StartupText.Get("Message.LayoutImageMissing")], parameter.Warnings);

        // A file that can't be read as the viewer's parameters fails with LastError and keeps
        // what the last good read gave.
        Assert.False(parameter.Read(Xml("root.xml", "<Other />")));
        Assert.Equal(StartupText.Get("Message.ViewerRootMissing"), parameter.LastError);
        Assert.False(parameter.Read(Xml("broken.xml", "<ViewerParameter>")));
        Assert.Equal(StartupText.Get("Message.StartXmlInvalid"), parameter.LastError);
        Assert.Single(parameter.Studies);
        var missing = StartupContext.Read([Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(dir, "none.xml"))]);
        Assert.False(missing.Parameter.IsLoaded);
        Assert.Contains("none.xml", missing.Parameter.LastError);
        Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(["/resident="]));
        Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(["/size=0,10"]));
    }

    [Fact]
    public void StartSettingsAreReadFromTheFoldersTheStartXmlNames()
    {
        // As App.ReadSettings runs it: the start XML names the user and client folders and the
        // font; the files there are read, a broken one is reported and leaves the defaults.
        string user = Directory.CreateDirectory(Path.Combine(dir, "user")).FullName;
        string client = Directory.CreateDirectory(Path.Combine(dir, "client")).FullName;
        File.WriteAllText(Path.Combine(user, "UserSetting.xml"), """<Setting><Preference><SingleMeasure value="0"/></Preference></Setting>""");
        File.WriteAllText(Path.Combine(client, "ClientSetting.xml"), "<Setting>");
        var parameter = new StartParameter();
        Assert.True(parameter.Read(Xml("folders.xml", $"""
            <ViewerParameter>
              <UserSettings><DirectoryPath>{user}</DirectoryPath></UserSettings>
              <ClientSettings><DirectoryPath>{client}</DirectoryPath></ClientSettings>
              <Font><Name>Meiryo</Name></Font>
            </ViewerParameter>
            """)));
        var settings = new PrineNiaSettings(dir);

        var warnings = StartupSettings.Load(settings, parameter);

        Assert.False(settings.GetPrefSingleMeasure());
        Assert.Equal("Meiryo", settings.GetFontFace());
        Assert.StartsWith(Path.Combine(client, "ClientSetting.xml") + ": ", Assert.Single(warnings));
    }

    // Synchronous on purpose: the owner releases its mutex on the thread that took it.
#pragma warning disable xUnit1031
    [Fact]
    public void SecondResidentStartHandsItsArgumentsToTheFirst()
    {
        string name = "test-" + Guid.NewGuid().ToString("N");
        var options = LaunchOptions.Parse([Xml("start.xml", Start), "/resident=" + name, "/pos=10,20", "/size=300,200"]);
        using var first = new ResidentSession(name);
        Assert.True(first.IsOwner);
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.Listen(args => received.TrySetResult(args));

        // The resident mutex belongs to a thread, so the second start runs on a thread of its
        // own, as in a second process.
        ResidentSession? second = null;
        var thread = new Thread(() => second = new ResidentSession(name));
        thread.Start();
        thread.Join();
        using (second)
        {
            Assert.False(second!.IsOwner);
            Assert.True(second.ForwardAsync(options.Arguments()).Wait(TimeSpan.FromSeconds(30)));
        }
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(options.Arguments(), received.Task.Result);
    }
#pragma warning restore xUnit1031

    [Fact]
    public async Task LicenceServerRefusalIsRaisedAndAnUnreachableServerIsRecorded()
    {
        var parameter = new StartParameter();
        Assert.True(parameter.Read(Xml("start.xml", Start)));
        string key = BuildEdition.LicenseKey(parameter.LicenseKey);

        using (var server = new LicenseServerStub())
        using (var client = new LicenseClient(new HttpClient { BaseAddress = server.Address, Timeout = TimeSpan.FromSeconds(20) }))
        {
            await Assert.ThrowsAsync<LicenseRejectedException>(() => client.RunAsync(key));
            Assert.Null(client.StartTime);
        }

        using var offline = new LicenseClient(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Dcmtk.FreePort()}/"), Timeout = TimeSpan.FromSeconds(20) });
        int changes = 0;
        offline.Changed += () => changes++;
        await offline.RunAsync(key);
        Assert.Equal("License server communication failed", offline.LastError);
        Assert.Equal((1, null), (changes, offline.MaximumStations));
    }
}

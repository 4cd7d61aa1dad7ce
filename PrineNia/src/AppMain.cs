/*
 * Starts the WPF application and handles a resident mode in which one running instance serves
 * later launches. Launch options are parsed first. If a resident name is given, a second instance
 * forwards its arguments to the owning instance and exits, and the owner listens for those
 * forwarded requests. The owner then loads the start parameter, settings, text overlay and
 * mammography data, picks the startup monitor, shows the main window and starts the license
 * client. Forwarded requests and dropped XML files share one queue, which is drained on the UI
 * thread only while the main window is loaded and enabled.
 */
using System.IO;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia;

public partial class App:Application
{
	public PrineNiaSettings Settings{get;}=new();
	public StartParameter StartParameter{get;private set;}=new();
	public LicenseClient License{get;private set;}=new();
	public const string UiLanguage="ja-JP";
	public LaunchOptions LaunchOptions{get;private set;}=new(null,null,null);
	ResidentSession? resident;
	readonly Queue<string[]>residentRequests=new();
	bool processingResident;
	
	public App()
	{
		AppLogging.Initialize(this);
		Localization.InitializeFonts();
		TextBrightness.Initialize();
	}
	
	public ApplyType CurrentApplyType{get;private set;}
	
	public void SetApplyType(ApplyType value)
	{
		// Only numeric values 0 to 4 pass, so a cast such as (ApplyType)5 throws; the settings
		// store is updated along with the property.
		if((int)value is<0 or>4)throw new ArgumentOutOfRangeException(nameof(value));
		CurrentApplyType=value;
		Settings.SetApplyType(value);
	}
	
	public IReadOnlyList<StartupMonitorInfo>StartupMonitors{get;private set;}
		=Array.Empty<StartupMonitorInfo>();
	
	public StartupMonitorInfo?StartupMonitorInfo{get;private set;}
	
	/// <summary>
	/// Only option parsing and the resident handoff are inside the try; if either fails, a message
	/// is shown and the app shuts down before any window exists.
	/// </summary>
	protected override async void OnStartup(StartupEventArgs e)
	{try
	{
		LaunchOptions=LaunchOptions.Parse(e.Args);
		if(LaunchOptions.Resident is{}name)
		{
			resident=new ResidentSession(name);
			// A later instance that uses the same resident name does not own the session, so it
			// hands its arguments over and shuts down without creating a window.
			if(!resident.IsOwner)
			{
				await resident.ForwardAsync(LaunchOptions.Arguments());
				Shutdown();
				return;
			}
			// The listener callback is moved onto the dispatcher so that the queue and the
			// processing flag are used only from the UI thread.
			resident.Listen(args=>Dispatcher.BeginInvoke(()=>
			{
				residentRequests.Enqueue(args);
				ProcessResidentRequests();
			}));
		}
	}
	catch(Exception ex)
	{
		MessageBox.Show(Localization.Text("Message.StartOptionsFailed")+"\n"+ex.Message,"PrineNia",
			MessageBoxButton.OK,MessageBoxImage.Error);
		Shutdown();
		return;
	}
	
	DicomImageLoader.OpenFilesOnly=false;
	DicomImageLoader.RawOnly=false;
	
	ReadStartParameter(LaunchOptions.Arguments());
	ReadSettings();
		Localization.SetFontSize(Settings.GetFontSize());
		Localization.SetImageFontSize(Settings.GetPrefImageFontSize());
	var mode=Settings.GetApplyType();
	// A stored value outside 0 to 4 falls back to the default, so SetApplyType cannot throw here.
	SetApplyType((int)mode is>=0 and<=4?mode:default);
	TextBrightness.Set(Settings.GetPrefTextBrightness());
	ReadOverlay();
	Mammography.Load(Path.Combine(Settings.GetPathSetting(),"Mammo.xml"));
	
	CheckStartupMonitor();
	
	base.OnStartup(e);

	Localization.SetLanguage(UiLanguage);
	MainWindow=new MainWindow();
	// Requests that arrive before the window loads wait in the queue; this handler and the
	// IsEnabledChanged one below drain them once the window is ready.
	MainWindow.Loaded+=(_,_)=>ProcessResidentRequests();
	MainWindow.Show();
	MainWindow.IsEnabledChanged+=(_,_)=>ProcessResidentRequests();
	// The license client runs only when a start parameter was actually loaded.
	if(StartParameter.IsLoaded)StartLicense();
	ProcessResidentRequests();
}

internal void OpenDroppedXml(string path)
{
	// A dropped file reuses the current options with a new full XML path and no bounds, then
	// follows the same route as a forwarded launch.
	var request=LaunchOptions with{XmlPath=Path.GetFullPath(path),Bounds=null};
	residentRequests.Enqueue(request.Arguments());
	Dispatcher.BeginInvoke(ProcessResidentRequests);
}

void ProcessResidentRequests()
{
	// The flag stops a nested drain, for example one started by a handler while a message box is
	// open.
	if(processingResident||MainWindow is not MainWindow main||!main.IsLoaded||!main.IsEnabled)return;
	processingResident=true;
	try
	{
		while(residentRequests.Count>0)
		{
			var request=LaunchOptions.Parse(residentRequests.Dequeue());
			// Requests that name a different resident session are dropped.
			if(request.Resident!=LaunchOptions.Resident)continue;
			// A request without an XML path only brings the window forward, optionally at the
			// requested bounds.
			if(request.XmlPath is null)
			{
				main.ActivateResident(request.Bounds);
				continue;
			}

			var parameter=new StartParameter();
			// The parameter file is read before the window is prepared for reloading, so a read
			// failure throws before any window state changes. The exception ends this drain, and
			// any remaining requests are rescheduled in finally.
			if(request.XmlPath is not null&&!parameter.Read(request.XmlPath))
				throw new IOException(parameter.LastError);
			var oldLicense=StartParameter.LicenseKey;
			main.PrepareResidentReload();
			if(request.XmlPath is not null)
			{
				StartParameter=parameter;
				ReadSettings();
				ReadOverlay();
				Localization.SetFontSize(Settings.GetFontSize());
				Localization.SetImageFontSize(Settings.GetPrefImageFontSize());
				TextBrightness.Set(Settings.GetPrefTextBrightness());
				var mode=Settings.GetApplyType();
				SetApplyType((int)mode is>=0 and<=4?mode:default);
				Mammography.Load(Path.Combine(Settings.GetPathSetting(),"Mammo.xml"));
				// The license client is replaced only when the key changes. The old client is
				// disposed first, and StartLicense ignores rejections from a client that has since
				// been replaced.
				if(oldLicense!=parameter.LicenseKey)
				{
					License.Dispose();
					License=new LicenseClient();
					main.ObserveResidentLicense();
					if(parameter.IsLoaded)StartLicense();
				}
			}
			// Later dropped files are built from these options, so they inherit this request's XML
			// path and resident name.
			LaunchOptions=request;
			main.CompleteResidentReload(request.Bounds);
		}
	}
	catch(Exception ex)
	{
		MessageBox.Show(main,ex.Message,"PrineNia",MessageBoxButton.OK,MessageBoxImage.Error);
	}
	finally
	{
		processingResident=false;
		// Anything queued while this drain was running gets a fresh pass.
		if(residentRequests.Count>0)Dispatcher.BeginInvoke(ProcessResidentRequests);
	}
}
	
	async void StartLicense()
	{
		// The client is captured so that a rejection from a client replaced by a reload does not
		// show a message or shut the app down.
		var client=License;
		try{await client.RunAsync(BuildEdition.LicenseKey(StartParameter.LicenseKey));}
		catch(OperationCanceledException){}
		catch(LicenseRejectedException ex)
		{
			if(Dispatcher.HasShutdownStarted||client!=License)return;
			MessageBox.Show(MainWindow,ex.Message,"PrineNia",
				MessageBoxButton.OK,MessageBoxImage.Error);
			Shutdown();
		}
		catch(Exception ex)
		{
			// Other failures are only traced, and the app keeps running without license data.
			System.Diagnostics.Trace.TraceError("License initialization failed: "+ex.GetType().Name);
		}
	}
	
	protected override void OnExit(ExitEventArgs e)
	{
		DicomImageLoader.CloseStudies();
		License.Dispose();
		resident?.Dispose();
		try{base.OnExit(e);}finally
		{AppLogging.Shutdown();}
	}

	void CheckStartupMonitor()
	{
		StartupMonitors=StartupMonitor.GetAll();
		// Chooses the monitor closest to the saved main window rectangle.
		StartupMonitorInfo=StartupMonitor.FindNearest(Settings.GetMainWindowRect());
	}
	
	void ReadOverlay()
	{
		var overlay=new TextOverlay();
		var path=Path.Combine(Settings.GetPathUserSetting(),"Overlay.xml");
		// A failed overlay read only warns; the options are still built from whatever the overlay
		// object holds.
		if(!overlay.Read(path))
		{
			MessageBox.Show(Localization.Text("Message.OverlayLoadFailed")+"\n"+path+"\n"+overlay.LastError,
				"PrineNia",MessageBoxButton.OK,MessageBoxImage.Warning);
		}
		DicomImageLoader.OverlayOptions=new OverlayOptions(
			overlay,
			StartParameter.OverlayAll,
			StartParameter.AtPatientMask,
			Settings.GetPrefShowRowColText(),
			Settings.GetPrefShowWindowText(),
			Settings.GetPrefShowZoomText(),
			Settings.GetPrefShowIndexNo(),
			Settings.GetFontFace(),
			Settings.GetPrefImageFontSize());
	}
	
	void ReadStartParameter(string[] args)
	{
		// A failed read warns, and startup continues with the partly filled parameter.
		if(!Peldevio.Startup.StartupContext.ReadParameter(LaunchOptions.Parse(args),StartParameter))
		{
			MessageBox.Show(Localization.Text("Message.StartParameterLoadFailed")+"\n"+StartParameter.LastError,
				"PrineNia",MessageBoxButton.OK,MessageBoxImage.Warning);
		}
	}
	
	void ReadSettings()
	{
		var warnings=StartupSettings.Load(Settings,StartParameter);
		// The worker limit is reapplied on every settings load, including resident reloads.
		DicomWorkQueue.SetMaximumWorkers(Settings.GetPrefGeneralThreadCount());

		if(warnings.Count>0)
		{
			MessageBox.Show(Localization.Text("Message.SettingsLoadFallback")+"\n"+string.Join("\n",warnings),
				"PrineNia",MessageBoxButton.OK,MessageBoxImage.Warning);
		}
	}
}

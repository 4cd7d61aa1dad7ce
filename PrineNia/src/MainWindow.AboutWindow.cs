/*
 * Fills the about dialog with the version and a license summary. The version comes from the file
 * version attribute, then the assembly version, then "-". The license line and the start and
 * update times are rebuilt whenever the app's license client raises Changed. The handler is
 * removed when the dialog closes.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;
using Peldevio.UI;

namespace PrineNia;

public partial class AboutWindow:DialogWindow
{
	public AboutWindow()
	{
		InitializeComponent();
		var assembly=typeof(App).Assembly;
		var version=assembly
			.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version
			??assembly.GetName().Version?.ToString()??"-";
		VersionText.Text="PRINENIA"+(BuildEdition.IsDemo?" DEMO":"")+" Version "+version;
		CopyrightText.Text=$"Copyright (C) {DateTime.Now.Year} 株式会社Example";
		if(Application.Current is not App app)return;
		// Reads app.License on each call, so the displayed values follow the client's current
		// state.
		void UpdateLicense()
		{
			var key=app.StartParameter.LicenseKey;
			LicenseText.Text=$"Key: {(string.IsNullOrWhiteSpace(key)?"-":key)}, " +
				$"Max: {app.License.MaximumStations?.ToString()??"-"}, " +
				$"Cur: {app.License.CurrentStations?.ToString()??"-"}";
			// Demo builds overwrite the key, maximum and current line with a fixed text.
			if(BuildEdition.IsDemo)LicenseText.Text="Key: Demo";
			TimeText.Text="Start Time: "+(app.License.StartTime?.ToString("HH:mm:ss")??"-")+
				", Update Time: "+(app.License.UpdateTime?.ToString("HH:mm:ss")??"-");
		}
		UpdateLicense();
		app.License.Changed+=UpdateLicense;
		Closed+=(_,_)=>app.License.Changed-=UpdateLicense;
	}

	void Close_Click(object sender,RoutedEventArgs e)=>Close();
}

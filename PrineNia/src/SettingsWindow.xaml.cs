/*
 * Edits the application's preferences in a dialog. The constructor copies each stored value into a
 * control, clamping it so it matches an item in that control's list, and hands the same settings
 * object to the image, toolbar, overlay and mouse tabs. Changes are written only when the window
 * closes through the Close button. OnClosing first records the old values, then writes the new
 * ones and asks the tabs to save in a nested chain. If the chain fails, every value written is put
 * back and the window stays open. If it succeeds, the thread count and font sizes are applied at
 * once.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;
using Peldevio.UI;
using PrineNia.Controls;

namespace PrineNia
{
    public partial class SettingsWindow : DialogWindow
    {
        /// <summary>
        /// Set only while Close_Click runs its Close call. OnClosing saves only when it is set, so
        /// closing with the title bar or Enter discards the edits.
        /// </summary>
        private bool saveRequested;
        /// <summary>
        /// Becomes true only after OnClosing has persisted everything successfully.
        /// </summary>
        public bool ChangesSaved { get;
         private set; }

        private void TextColor_Click(object sender, RoutedEventArgs e) => PickColor(TextColorPreview);
        private void ImageTextColor_Click(object sender, RoutedEventArgs e) => PickColor(ImageTextColorPreview);
        /// <summary>
        /// The preview's brush holds the chosen colour, and OnClosing reads it back from there. A
        /// null result (the chooser was dismissed) leaves the preview as it was.
        /// </summary>
        private void PickColor(Border preview) { var colour = ColorChooser.Show(this, ((SolidColorBrush)preview.Background).Color); if (colour != null) preview.Background = new SolidColorBrush(colour.Value); }
        public bool OverlayChangesSaved => OverlaySettingsTab.ChangesSaved;
        public bool ToolbarChangesSaved => ToolbarSettingsTab.ChangesSaved;
        public SettingsWindow()
        {
            InitializeComponent();
            // Falls back to a settings object built with null when the application is not an App,
            // so the reads below still return values.
            PrineNiaSettings settings = (Application.Current as App)?.Settings ?? new PrineNiaSettings(null);
            ThreadCountSelector.ItemsSource = Enumerable.Range(1, 10).ToArray();
            // SelectedItem matches by the boxed int, so the stored value is clamped to the listed
            // 1–10 before it is selected.
            ThreadCountSelector.SelectedItem = Math.Clamp(settings.GetPrefGeneralThreadCount(), 1, 10);
            ThumbnailPagesSelector.SelectedIndex = Math.Clamp(settings.GetPrefThumbListPages(), 0, 6);
            // Indexes are shifted by one past the first item, and an unlisted value gives IndexOf
            // −1, so it selects index 0. For example, a stored 30 selects index 3.
            int minutes=settings.GetPrefAutoLogoutTime();int[] minutes2={10,20,30,60,90};AutoLogoutSelector.SelectedIndex=Array.IndexOf(minutes2,minutes)+1;
            SyncButtonModeSelector.SelectedIndex = Math.Clamp(settings.GetPrefGeneralSyncButtonMode(), 0, 1);
            SyncButtonStateSelector.SelectedIndex = Math.Clamp(settings.GetPrefGeneralSyncButtonState(), 0, 1);
            LoadWorkspaceCheckBox.IsChecked=settings.GetPrefWSAutoLoad();SaveWorkspaceCheckBox.IsChecked=settings.GetPrefWSAutoSave();ConfirmSaveWorkspaceCheckBox.IsChecked=settings.GetPrefWSAutoSaveConfirm();
            LoadAnnotationCheckBox.IsChecked=settings.GetPrefAnnoAutoLoad();SaveAnnotationCheckBox.IsChecked=settings.GetPrefAnnoAutoSave();ConfirmSaveAnnotationCheckBox.IsChecked=settings.GetPrefAnnoAutoSaveConfirm();
            ShowActiveImageCheckBox.IsChecked=settings.GetPrefActiveImageBox();MultipleMenuCheckBox.IsChecked=settings.GetMultipleMenu()!=0;WideViewCheckBox.IsChecked=settings.GetWideView();
            TextColorPreview.Background=new SolidColorBrush(settings.GetFontColor());ImageTextColorPreview.Background=new SolidColorBrush(settings.GetRGBImageText());
            // Any nonzero stored value selects the second position (index 1).
            PresetButtonPositionSelector.SelectedIndex = ((Application.Current as App)?.Settings.GetPrefGeneralPresetToolbar() ?? 0) != 0 ? 1 : 0;
            MonitorCountSelector.ItemsSource = Enumerable.Range(1, 4).ToArray();
            MonitorCountSelector.SelectedItem = Math.Clamp((Application.Current as App)?.Settings.GetPrefGeneralMonitorCount() ?? 1, 1, 4);
            CallingAETitleTextBox.Text = (Application.Current as App)?.Settings.GetCallingAETitle() ?? "PRINENIA";
            string id1=Localization.Text("PreferenceDisplay.PatientID1"),id2=Localization.Text("PreferenceDisplay.PatientID2"),name=Localization.Text("PreferenceDisplay.PatientName"),date=Localization.Text("PreferenceDisplay.StudyDate");
            // The seven orderings are stored by index, so the stored value is clamped to 0–6.
            TitleBarInfoSelector.ItemsSource=new[]{id1+" - "+name+" - "+date,name+" - "+id1+" - "+date,date+" - "+name+" - "+id1,date+" - "+id1+" - "+name,id1+" - "+name,name+" - "+id2,id2+" - "+name};TitleBarInfoSelector.SelectedIndex=Math.Clamp((Application.Current as App)?.Settings.GetPrefTitleBarInfo() ?? 0,0,6);
            // Range(10, 15) lists 10 to 24, so the clamp keeps the selection inside the list.
            int fontSize = Math.Clamp((Application.Current as App)?.Settings.GetFontSize() ?? 14, 10, 24);
            FontSizeSelector.ItemsSource = Enumerable.Range(10, 15).ToArray();
            FontSizeSelector.SelectedItem = fontSize;
            ImageSettingsTab.LoadSettings(settings);
            ToolbarSettingsTab.LoadSettings(settings);
            OverlaySettingsTab.LoadSettings(settings);
            MouseSettingsTab.LoadSettings(settings);
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // base.OnClosing runs first so that a cancel made there is respected before anything
            // is written.
            if (e.Cancel || !saveRequested)return;
            // Without an App or an int font size, the window closes without writing anything.
            if(!(Application.Current is App app&&FontSizeSelector.SelectedItem is int fontSize))return;
            // Holds the tab's current image font size. It is written at the save step and applied
            // after success.
            int previousImageFontSize=ImageSettingsTab.ImageFontSize;
            // Old values like this one are read before any setter runs so that the rollback can
            // restore them.
            int previousUiFontSize=app.Settings.GetValueInteger("Preference","FontSize",14,true);
            int previousLegacyImageFontSize=app.Settings.GetPrefImageFontSize();
            string previousCallingAE=app.Settings.GetCallingAETitle();
            string callingAE=CallingAETitleTextBox.Text.Trim();
            bool previousSingleMeasure=app.Settings.GetPrefSingleMeasure();
            int previousThreadCount=app.Settings.GetPrefGeneralThreadCount();
            // An empty selection casts to null, which keeps the previous count.
            app.Settings.SetPrefGeneralThreadCount(((int?)ThreadCountSelector.SelectedItem)??previousThreadCount);
            int previousMonitorCount=app.Settings.GetPrefGeneralMonitorCount();
            int previousPresetToolbar=app.Settings.GetPrefGeneralPresetToolbar();
            int previousTitleBarInfo=app.Settings.GetPrefTitleBarInfo();
            // New values go into the in-memory settings first. Persisting happens only inside the
            // chain below.
            app.Settings.SetPrefTitleBarInfo(Math.Clamp(TitleBarInfoSelector.SelectedIndex,0,6));
            app.Settings.SetPrefGeneralPresetToolbar(PresetButtonPositionSelector.SelectedIndex == 1 ? 1 : 0);
            app.Settings.SetPrefGeneralMonitorCount(((int?)MonitorCountSelector.SelectedItem)??previousMonitorCount);
            app.Settings.SetValueInteger("Preference", "FontSize", fontSize, true);
            app.Settings.SetPrefImageFontSize(previousImageFontSize);
            app.Settings.SetPrefSingleMeasure(ImageSettingsTab.SingleMeasure);
            app.Settings.SetCallingAETitle(callingAE);
            string? toolbarError=null;
            var previousFontColor=app.Settings.GetFontColor();
            var previousImageTextFontColor=app.Settings.GetRGBImageText();
            var previousCrossLine1=app.Settings.GetPrefCrossLineColor1();
            var previousCrossLine2=app.Settings.GetPrefCrossLineColor2();
            double previousMonitorPixelX=app.Settings.GetPrefMonitorPixelX();
            double previousMonitorPixelY=app.Settings.GetPrefMonitorPixelY();
            app.Settings.SetFontColor(((SolidColorBrush)TextColorPreview.Background).Color);app.Settings.SetRGBImageText(((SolidColorBrush)ImageTextColorPreview.Background).Color);app.Settings.SetPrefCrossLineColor1(ImageSettingsTab.SelectedScoutColor);app.Settings.SetPrefCrossLineColor2(ImageSettingsTab.OtherScoutColor);app.Settings.SetPrefMonitorPixelX(ImageSettingsTab.MonitorPixelX);app.Settings.SetPrefMonitorPixelY(ImageSettingsTab.MonitorPixelY);
            // The overlay tab's save wraps the toolbar's, which wraps the mouse tab's, whose
            // callback does the persisting. It writes client settings as well only when the
            // calling AE title changed. On a false result, every setter called above is reverted.
            if(!OverlaySettingsTab.SaveChanges(()=>ToolbarSettingsTab.SaveChanges(()=>MouseSettingsTab.SaveChanges(()=>callingAE==previousCallingAE?app.Settings.SaveUserSettings():app.Settings.SaveUserAndClientSettings()),out toolbarError),out string? overlayError)){app.Settings.SetFontColor(previousFontColor);app.Settings.SetRGBImageText(previousImageTextFontColor);
                app.Settings.SetPrefCrossLineColor1(previousCrossLine1);app.Settings.SetPrefCrossLineColor2(previousCrossLine2);app.Settings.SetPrefMonitorPixelX(previousMonitorPixelX);app.Settings.SetPrefMonitorPixelY(previousMonitorPixelY);
                app.Settings.SetValueInteger("Preference", "FontSize", previousUiFontSize, true);
                app.Settings.SetPrefImageFontSize(previousLegacyImageFontSize);
                app.Settings.SetPrefSingleMeasure(previousSingleMeasure);
                app.Settings.SetCallingAETitle(previousCallingAE);app.Settings.SetPrefGeneralThreadCount(previousThreadCount);app.Settings.SetPrefGeneralMonitorCount(previousMonitorCount);app.Settings.SetPrefGeneralPresetToolbar(previousPresetToolbar);app.Settings.SetPrefTitleBarInfo(previousTitleBarInfo);
                // Cancelling keeps the dialog open for correction. The message uses the settings'
                // LastError first, then the toolbar error, then the overlay error, and otherwise
                // an empty string.
                e.Cancel=true;MessageBox.Show(this,app.Settings.LastError??toolbarError??overlayError??"",Title,MessageBoxButton.OK,MessageBoxImage.Error);return;}
            // The worker limit changes only after a successful save, using the value just
            // persisted.
            DicomWorkQueue.SetMaximumWorkers(app.Settings.GetPrefGeneralThreadCount());
            ChangesSaved = true;
            app.Settings.StartFontSize = -1;
            // The new interface and image font sizes take effect immediately, without a restart.
            Localization.SetFontSize(fontSize);
            Localization.SetImageFontSize(previousImageFontSize);
        }
        /// <summary>
        /// Enter closes without setting saveRequested, so the edits are dropped. Marking the key
        /// handled stops the focused control or default button from also acting on it.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e) { if(e.Key==Key.Enter){e.Handled=true;Close();return;} base.OnPreviewKeyDown(e); }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            saveRequested=true;
            // The finally resets the flag even when a failed save cancels the close. A later
            // title-bar close then cannot save by accident.
            try{Close();}finally{saveRequested=false;}
        }
    }
}

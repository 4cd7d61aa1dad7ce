/*
 * Binds the dialog to the clone returned by Clone() rather than to the printer passed in. OK
 * validates that clone and closes with a true result, while any exception from validation is shown
 * in an error box and leaves the dialog open.
 */
using System;
using PrineNia.Imaging;
using PrineNia.ApplicationServices;
using Peldevio.UI;
using System.Windows;
using System.Windows.Controls;

namespace PrineNia
{
    /// <summary>
    /// Dialog for editing DICOM printer configuration
    /// </summary>
    public partial class DicomPrinterDialog : DialogWindow
    {
        internal DicomPrinter Printer { get; }

        internal DicomPrinterDialog(DicomPrinter printer)
        {
            Printer = printer.Clone();
            InitializeComponent();
            DataContext = Printer;

            WindowPresetDialog.ConfigureWindow(this);
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting DialogResult closes a modal dialog, so it is reached only when Validate
                // throws nothing.
                Printer.Validate();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

/*
 * Shows a rotation angle with two decimals and a degree sign, and closes on either button; callers
 * read Confirmed, which only the Rotate button sets to true.
 */
using System.Windows;
using Peldevio.UI;

namespace PrineNia
{
    public partial class FreeRotationDialog : DialogWindow
    {
        public bool Confirmed { get; private set; }

        public FreeRotationDialog()
        {
            InitializeComponent();
        }

        public void UpdateAngle(double angle)
        {
            AngleText.Text = $"{angle:0.00}°";
        }

        private void Rotate_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

/*
 * Yes/No confirmation window whose buttons set DialogResult, so ShowDialog returns true or false
 * to its caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace EldaLia
{
    /// <summary>
    /// Interaction logic for Confirm.xaml
    /// </summary>
    public partial class Confirm : Window
    {
        public Confirm()
        {
            InitializeComponent();

            // Clears the main-window link if WPF assigned it to this dialog.
            if(Application.Current.MainWindow == this)
            {
                Application.Current.MainWindow = null;
            }
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

/*
 * Loads the XAML, then binds the window to a new MenuCode.
 */
using System.Windows;

namespace PelraRa.Main
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MenuCode();
        }
    }
}

/*
 * WPF window code-behind whose constructor only loads the window's XAML-defined content.
 */
using System.Windows;
using System.Data.SQLite;

namespace DataViewer
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}

/*
 * WPF application class; its empty constructor adds nothing beyond the base Application setup.
 */
using System.Windows;

namespace DataViewer
{
    public partial class App : Application
    {
        public App()
        {

        }
    }
}

/*
 * Code-behind for the help window; constructing it just loads the content defined in its XAML.
 */
using System.Windows;

namespace WpfApplication1
{
    /// <summary>
    /// F1 で開くヘルプ
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}

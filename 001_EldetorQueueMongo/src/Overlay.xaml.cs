/*
 * WPF user control whose layout lives in its XAML; the code-behind only loads that markup.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Interaction logic for Overlay.xaml
    /// </summary>
    public partial class Overlay : System.Windows.Controls.UserControl
    {
        public Overlay()
        {          
            // Named XAML elements stay null until this call builds them.
            InitializeComponent();
        }
    }
}

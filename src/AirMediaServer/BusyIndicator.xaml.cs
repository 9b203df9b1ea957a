/*
 * Code-behind for a WPF user control whose content is defined in its paired XAML.
 */
using System.Windows.Controls;

namespace AirMediaServer {
    
    public sealed partial class BusyIndicator : UserControl {
        
        public BusyIndicator() {
            // Loads the XAML markup so the control's child elements exist.
            InitializeComponent();
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace DalbeLix.Wpf.Views;

public partial class LogicSceneEditor : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Only loads the XAML content; this class keeps no state itself.
    /// </summary>
    public LogicSceneEditor()
    {
        InitializeComponent();
    }
}

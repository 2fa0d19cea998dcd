using System.Windows;
using System.Windows.Controls;

namespace DalbeLix.Wpf.Views;

public partial class EventRuleEditor : UserControl
{
    /// <summary>
    /// Only loads the XAML content; this class keeps no state itself.
    /// </summary>
    public EventRuleEditor()
    {
        InitializeComponent();
    }
}

using System.Windows.Controls;
using ERechnung.Client.Lizenz;

namespace ERechnung.App.Ansichten;

public partial class LizenzAnsicht : UserControl
{
    public LizenzAnsicht()
    {
        InitializeComponent();
    }
}

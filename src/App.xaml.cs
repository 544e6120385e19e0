using System.Windows;

namespace Bt_Wpf
{
    public partial class App : Application
    {
    }
}

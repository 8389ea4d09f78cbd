using System.Windows;

namespace jalleZo
{
    public partial class App : Application
    {
    }

}

using System.Windows;

namespace CHupdater
{
    public partial class App : Application
    {
    }
}

using System.Windows;
using TORNENOR.Shared.Logging;

namespace TORNENOR.Uninstaller
{
    public partial class App : Application
    {
    }
}

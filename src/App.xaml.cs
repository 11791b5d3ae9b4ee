using System.Windows;

namespace PstSplit
{
    /// <summary>
    /// Starts the main window (StartupUri) and holds the converters the views bind through.
    /// </summary>
    public partial class App : Application
    {
    }
}

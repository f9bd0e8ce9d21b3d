using System.Windows;

namespace FiniteDrive;

public partial class App : Application { }

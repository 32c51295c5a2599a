using System.Windows;

namespace IRCapture;

public partial class App : Application
{
}

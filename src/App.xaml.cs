using System.Windows;

namespace zalvimex.eid.reader;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    

}

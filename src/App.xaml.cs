using System.Windows;

namespace PelraRa.Main
{
    public partial class App : Application
    {
    }
}

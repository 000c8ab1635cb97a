using System.Windows;

namespace VigiaencriptaInstanciaWfpEndpoins
{
    public partial class App : Application
    {
    }
}

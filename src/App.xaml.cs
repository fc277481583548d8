using System.Windows;

namespace UtilitatPdf
{
    public partial class App : Application
    {
    }
}

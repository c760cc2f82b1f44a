using System.Windows;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class App : Application
    {
    }
}

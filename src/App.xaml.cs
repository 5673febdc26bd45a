using System.Windows;

namespace EvviNo {
    public partial class App : Application {
    }
}

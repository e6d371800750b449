namespace QuanoRio {

    /// <summary>
    /// The WPF application of the scoring table.
    /// </summary>
    public partial class App : System.Windows.Application {

        /// <summary>
        /// The main window opens through StartupUri in App.xaml, not here.
        /// </summary>
        public App() {
        }
    }
}

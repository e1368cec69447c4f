using System.Windows;

namespace GameUpdater {
	/// <summary>
	/// Логика взаимодействия для App.xaml
	/// </summary>
	public partial class App : Application {
	}
}

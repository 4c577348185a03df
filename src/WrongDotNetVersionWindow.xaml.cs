/*
 * WPF window whose only behavior is closing itself when its button handler runs.
 */
using System.Windows;

namespace ValteLin
{
	public partial class WrongDotNetVersionWindow : Window
	{
		public WrongDotNetVersionWindow()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			base.Close();
		}
	}
}

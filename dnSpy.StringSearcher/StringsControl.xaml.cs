using System.Windows;
using System.Windows.Controls;

namespace dnSpy.StringSearcher {
	/// <summary>
	/// Interaction logic for StringsControl.xaml
	/// </summary>
	public partial class StringsControl : UserControl {
		public StringsControl() {
			// Must run first; searchListView stays null until the XAML is loaded.
			InitializeComponent();
		}

		/// <summary>
		/// Exposes the XAML-named list so callers can fill it without reaching into the expander.
		/// </summary>
		public ListView ListView => searchListView;
	}
}

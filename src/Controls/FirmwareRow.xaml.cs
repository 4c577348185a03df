using System.Windows;
using System.Windows.Controls;
using ValteLin.Utils;

namespace ValteLin.Controls
{
	/// <summary>
	/// One firmware of the device in DetailsDialog: its values in a row, and a box that ticks
	/// UpdateFile.IsSelected.
	/// </summary>
	public partial class FirmwareRow : UserControl
	{
		private UpdateFile _updateFile;

		public FirmwareRow()
		{
			InitializeComponent();
		}

		public Pta Pta { get; set; }

		public string PtaString { get { return PtaTb.Text; } set { PtaTb.Text = value; } }

		public string SoftwareType { get { return SoftwareTypeTb.Text; } set { SoftwareTypeTb.Text = value; } }

		/// <summary>
		/// The mainware row shows its type in bold.
		/// </summary>
		public bool IsMainwareType
		{
			get { return SoftwareTypeTb.FontWeight == FontWeights.Bold; }
			set { SoftwareTypeTb.FontWeight = value ? FontWeights.Bold : FontWeights.Normal; }
		}

		public string VersionOld { get { return VersionOldTb.Text; } set { VersionOldTb.Text = value; } }

		public string VersionNew { get { return VersionNewTb.Text; } set { VersionNewTb.Text = value; } }

		public string File { get { return FileTb.Text; } set { FileTb.Text = value; } }

		/// <summary>
		/// The box can be ticked only while a file is set, and shows that file's IsSelected.
		/// </summary>
		public UpdateFile UpdateFile
		{
			get { return _updateFile; }
			set
			{
				_updateFile = value;
				SelectedCb.IsEnabled = value != null;
				SelectedCb.IsChecked = value != null && value.IsSelected;
			}
		}

		private void SelectedCb_Click(object sender, RoutedEventArgs e)
		{
			if (_updateFile != null)
				_updateFile.IsSelected = SelectedCb.IsChecked == true;
		}
	}
}

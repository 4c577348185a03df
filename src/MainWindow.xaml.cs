/*
 * Drives the main window from the FirmwareUpgradeModel singleton. The constructor translates the
 * labels, fills the port list and binds the window to the model. Every model property change is
 * marshalled to the UI thread, where ShowState recomputes the texts and button states from the
 * current step. User actions go the other way: selection changes call ReScan, opened files go to
 * the model by device type, and Start and Again only set flags on the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Localization;
using ValteLin.Models;
using ValteLin.Object;

namespace ValteLin
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The model shows its message boxes over this window.
		/// </summary>
		public static MainWindow MW;

		/// <summary>
		/// Folder of the last opened file; the factory mode file list shows it.
		/// </summary>
		private string _lastDir;

		public MainWindow()
		{
			// Set first, so the static refers to this window from construction on; a second
			// MainWindow would replace it.
			MW = this;
			InitializeComponent();

			Title = App.Title + " " + App.ShortVersion;
			DeviceTypeLb.Text = Translate.Get("DEVICE_TYPE");
			ComPortLb.Text = Translate.Get("COM_PORT");
			DeviceLb.Text = Translate.Get("DEVICE");
			VersionLb.Text = Translate.Get("FIRMWARE");
			FileLb.Text = Translate.Get("FILE");
			OpenBt.Content = Translate.Get("OPEN");
			DetailsBt.Content = Translate.Get("DETAILS");
			CardLb.Text = Translate.Get("CARD_CONTENT");
			DeleteBt.Content = Translate.Get("DELETE");
			OfRun.Text = Translate.Get("OF");
			RemainingRun.Text = Translate.Get("REMAINING_TIME");
			StartBt.Content = Translate.Get("START");
			AgainBt.Content = Translate.Get("AGAIN");

			// Port names are read only here, so a port added later does not appear in the list.
			foreach (string port in SerialPort.GetPortNames())
				FirmwareUpgradeModel.Instance.ComPortsList.Add(new ComPortObject { Name = port });

			DataContext = FirmwareUpgradeModel.Instance;
			// Most changes come from the handler thread.
			FirmwareUpgradeModel.Instance.PropertyChanged += (s, e) => Dispatcher.BeginInvoke(new Action(ShowState));
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The handler starts before the startup file is opened.
			FirmwareUpgradeModel.Instance.StartHandler();

			if (!string.IsNullOrEmpty(App.OnStartupFileName))
				OpenFiles(new[] { App.OnStartupFileName });
		}

		private void ShowState()
		{
			FirmwareUpgradeModel model = FirmwareUpgradeModel.Instance;

			// The key is built from the step text: CurrentStep "ReadyForUpdate" reads
			// "STEP_ReadyForUpdate". ErrorArg fills {0} of the error text.
			StepTb.Text = Translate.Get("STEP_" + model.CurrentStep);
			ErrorTb.Text = model.ErrorId == FirmwareUpgradeModel.ErrorState.NoError ? "" : string.Format(Translate.Get("ERROR_" + model.ErrorId), model.ErrorArg);
			StartBt.IsEnabled = model.CurrentStep == "ReadyForUpdate";
			AgainBt.IsEnabled = model.CurrentStep == "FailedUpdate" || model.CurrentStep == "UpdateCompleted";
			// Deleting is blocked only while an update runs.
			DeleteBt.IsEnabled = model.CurrentStep != "UpdateRunning";
			DetailsBt.IsEnabled = model.SelectedDevice != null;
			ProgressPanel.Visibility = model.UpdateStatus != null ? Visibility.Visible : Visibility.Collapsed;
		}

		private void DeviceTypeCb_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Queued, so that a LoadFileAndSetDeviceType that changed the type has finished first.
			Dispatcher.BeginInvoke(new Action(() => FirmwareUpgradeModel.Instance.ReScan(true)));
		}

		private void ComPortCb_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Unlike a device type change, a port change rescans at once and passes false.
			FirmwareUpgradeModel.Instance.ReScan(false);
		}

		private void OpenBt_Click(object sender, RoutedEventArgs e)
		{
			// The factory mode list needs a folder, so the system dialog opens until a file was opened.
			FileChooser chooser = new FileChooser(!FirmwareUpgradeModel.Instance.FactoryMode || _lastDir == null)
			{
				Filter = Translate.Get("FIRMWARE_FILES") + "|*.hex;*.zip;*.lcr;*.lcri;*.bin;*.binx",
				InitialDirectory = _lastDir,
				Multiselect = true
			};
			// ShowDialog returns bool?, so a null result counts as cancel.
			if (chooser.ShowDialog(this) == true)
				OpenFiles(chooser.FileNames);
		}

		private void OpenFiles(string[] paths)
		{
			FirmwareUpgradeModel model = FirmwareUpgradeModel.Instance;
			// Expects at least one path; both callers pass one.
			_lastDir = Path.GetDirectoryName(paths[0]);

			if (model.IsSelectedCardDeviceType())
			{
				// Card files are wrapped and set as SelectedFiles before LoadFiles runs; the list
				// LoadFiles returns is not used in this case.
				model.SelectedFiles = paths.Select(p => (UpdateFile)new StorageCardUpdateFile { FilePath = p }).ToList();
				model.LoadFiles(paths);
			}
			else if (model.SelectedDeviceType != null && model.SelectedDeviceType.HasMultipleFirmwares && model.SelectedDevice != null)
			{
				// Each loaded file appears as a row in the details dialog, where ticking its box
				// sets UpdateFile.IsSelected.
				model.SelectedFiles = new List<UpdateFile>(model.LoadFiles(paths));
				ShowDetails();
			}
			else
			{
				// Only the first path is used; further chosen files are ignored.
				model.LoadFileAndSetDeviceType(paths[0]);
			}
		}

		private void DetailsBt_Click(object sender, RoutedEventArgs e)
		{
			ShowDetails();
		}

		private void ShowDetails()
		{
			// OpenFiles reaches this too, so the check stays even though ShowState disables the
			// button without a device.
			if (FirmwareUpgradeModel.Instance.SelectedDevice == null)
				return;

			DetailsDialog details = new DetailsDialog { Owner = this };
			// Filled before ShowDialog, which blocks until the dialog closes.
			details.InitializePanel();
			details.ShowDialog();
		}

		private void DeleteBt_Click(object sender, RoutedEventArgs e)
		{
			// Only a selected card file can be deleted; with no selection or no card management
			// loaded, nothing happens.
			StorageCardUpdateFile file = FwInfosLb.SelectedItem as StorageCardUpdateFile;
			StorageCard.Management management = FirmwareUpgradeModel.Instance.StorageCardManagement;
			if (file == null || management == null)
				return;

			// Removed first, so that WriteTOC writes the table without this file.
			management.DeleteFromTOC(file);
			management.WriteTOC();
		}

		private void StartBt_Click(object sender, RoutedEventArgs e)
		{
			// The click starts nothing itself; the model acts on LetsGo.
			FirmwareUpgradeModel.Instance.LetsGo = true;
		}

		private void AgainBt_Click(object sender, RoutedEventArgs e)
		{
			FirmwareUpgradeModel.Instance.Again = true;
		}
	}
}

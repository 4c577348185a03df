/*
 * Builds the dialog's firmware panel from the shared FirmwareUpgradeModel: one row per distinct
 * PTA among the selected device's firmwares, then the selected update files are attached to those
 * rows. A local dictionary keyed by PTA byte string ties the two loops together, and files that
 * find no row are dropped from the model's selection at the end. InitializePanel reads the model's
 * selected device, device type and files, so these must be set before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ValteLin.Models;
using ValteLin.Controls;
using ValteLin.Utils;

namespace ValteLin
{
	/// <summary>
	/// Interaction logic for DetailsDialog.xaml
	/// </summary>
	public partial class DetailsDialog : Window
	{
		public DetailsDialog()
		{
			InitializeComponent();
		}

		private void BackBt_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

        public void InitializePanel()
        {
            // Clearing first lets the panel be rebuilt on repeated calls without stacking
            // duplicate rows.
            FirmwaresPanel.Children.Clear();
            Dictionary<String, FirmwareRow> fwRows = new Dictionary<string, FirmwareRow>();
            foreach (FirmwareDefinition fd in FirmwareUpgradeModel.Instance.SelectedDevice.Firmwares)
            {
                // A second firmware at the same PTA gets no row of its own.
                if (fd == null || fd.Pta == null || fwRows.ContainsKey(fd.Pta.ByteString))
                {
                    continue;
                }
                bool isUnknown = false;
                // A PTA with A of 0 marks the firmware as unknown. Unknown rows are collapsed
                // rather than skipped, so they still get a dictionary entry and can receive a
                // file.
                if (fd.Pta.A == 0)
                {
                    isUnknown = true;
                }
                // On the two Stratos device types, a PTA with T of 0 and A of 1 is also treated as
                // unknown.
                if ((FirmwareUpgradeModel.Instance.SelectedDeviceType is DeviceTypes.StratosA402DeviceType ||
                     FirmwareUpgradeModel.Instance.SelectedDeviceType is DeviceTypes.StratosA405DeviceType) &&
                     fd.Pta.T == 0 &&
                     fd.Pta.A == 1)
                {
                    isUnknown = true;
                }

                bool isMainwareType = false;
                if (fd.SubTypeName == null)
                {
                    isUnknown = true;
                }
                else
                {
                    // The firmware counts as main-type when its device type id equals the main
                    // firmware's. With no main firmware, every firmware that has a subtype name
                    // counts as main-type.
                    isMainwareType = FirmwareUpgradeModel.Instance.SelectedDevice.MainFirmware != null ? fd.DeviceTypeId.Equals(FirmwareUpgradeModel.Instance.SelectedDevice.MainFirmware.DeviceTypeId) : true;
                }
                bool isEnabledRow = true;
                // On universal device types, unknown rows stay visible but disabled. Only
                // universal types fill PtaString.
                if (FirmwareUpgradeModel.Instance.SelectedDeviceType.IsUniversal && isUnknown)
                {
                    isEnabledRow = false;
                    isUnknown = false;
                }

                // For VersionOld, version "1.2" with build "34" gives "1.2 (34)". With a null
                // build, the null appended adds nothing, leaving "1.2".
                FirmwareRow fwRow = new FirmwareRow
                {
                    Visibility = isUnknown ? Visibility.Collapsed : Visibility.Visible,
                    IsEnabled = isEnabledRow,
                    PtaString = FirmwareUpgradeModel.Instance.SelectedDeviceType.IsUniversal ? fd.Pta.ByteString : "",
                    Pta = fd.Pta,
                    SoftwareType = fd.SubTypeName == "" ? Localization.Translate.Get("EMPTY") : fd.SubTypeName,
                    IsMainwareType = isMainwareType,
                    VersionOld = fd.Version + (fd.BuildNumber != null ? " (" + fd.BuildNumber + ")" : null),
                    VersionNew = null
                };
                FirmwaresPanel.Children.Add(fwRow);
                fwRows.Add(fd.Pta.ByteString, fwRow);
            }
            Dictionary<String, UpdateFile> selectedRows = new Dictionary<String, UpdateFile>();
            foreach (UpdateFile uf in FirmwareUpgradeModel.Instance.SelectedFiles)
            {
                if (uf == null)
                {
                    continue;
                }
                // The file's device type id is mapped to a PTA through the device type, with
                // Pta(0, 0, 88) passed as the extra argument.
                Pta updatePta = FirmwareUpgradeModel.Instance.SelectedDeviceType.DeviceTypeId2Pta(uf.DeviceTypeId, new Pta(0, 0, 88));
                if (updatePta == null)
                {
                    continue;
                }
                FirmwareRow fwRow;
                // When the mapped PTA has A of 88, the file is instead matched against existing
                // rows by subtype name or by PTA string.
                if (updatePta.A == 88)
                {
                    foreach (KeyValuePair<String, FirmwareRow> row in fwRows)
                    {
                        if (uf.Pta != null && (row.Value.SoftwareType == uf.SubTypeName || row.Value.PtaString == uf.Pta.ByteString))
                        {
                            // The file takes the matched row's PTA. Rows already claimed by an
                            // earlier file are passed over, so each file lands on the first free
                            // matching row, and on none when all are claimed.
                            if (!selectedRows.ContainsKey(row.Value.Pta.ByteString))
                            {
                                updatePta = uf.Pta = row.Value.Pta;
                                selectedRows.Add(updatePta.ByteString, uf);
                                break;
                            }
                        }
                    }
                }
                // A file whose PTA has no row is skipped, so it is not in the list written back at
                // the end.
                if (!fwRows.ContainsKey(updatePta.ByteString))
                {
                    continue;
                }
                fwRow = fwRows[updatePta.ByteString];
                if (fwRow != null)
                {
                    fwRow.UpdateFile = uf;
                    fwRow.VersionNew = uf.Version + (uf.BuildNumber != null ? " (" + uf.BuildNumber + ")" : null);
                    fwRow.File = uf.FileName;
                    // The resolved PTA is stored back on the file object.
                    uf.Pta = updatePta;
                    // Adding only when absent keeps the first file registered for a PTA, including
                    // one added by the matching loop above.
                    if (!selectedRows.ContainsKey(updatePta.ByteString))
                    {
                        selectedRows.Add(updatePta.ByteString, uf);
                    }
                }
            }
            // The model's selection is replaced by the matched files, at most one per PTA.
            FirmwareUpgradeModel.Instance.SelectedFiles = selectedRows.Values.ToList();
        }
	}
}

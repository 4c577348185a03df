/*
 * Runs a firmware update workflow as a singleton model that a view binds to. A background thread
 * polls a step state machine: it waits for a device type and port, searches for and validates
 * connected devices, validates the chosen firmware files and then flashes them. Bound properties
 * are stored through the base class GetValue/SetValue. These properties and the private _step
 * field are read and written both by the handler thread and by callers on other threads. Files are
 * checked by priming KbusFlasher with KBF_SetUpdateInfo, loading them with KBF_LoadHexFile and
 * parsing the returned 80-byte block with KbusCommandExecutor, while card device types go through
 * StorageCard.Management instead. Callers start the loop once with StartHandler, steer it with
 * ReScan, LetsGo, Again and DoFileLoad, and read progress from UpdateStatus, which a timer
 * refreshes during an update.
 */
using Landezo.DeviceCommunication;
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;

using ValteLin.DeviceTypes;
using ValteLin.Object;
using ValteLin.Properties;
using ValteLin.Types;
using ValteLin.StorageCard;
using ValteLin.Utils;
using ValteLin.ViewModel;
using Xceed.Wpf.Toolkit;
using static ValteLin.KbusHidFactory;
using static ValteLin.Types.KBusFlasherTypes;
using Localization;
using System.Windows;

/**
*  Model for FirmwareUpgradeView.xaml
*/

namespace ValteLin.Models
{
    class FirmwareUpgradeModel : ViewModelBase
    {
        #region Singelton
        private static FirmwareUpgradeModel _instance = null;
        /// <summary>
        /// Created on the first read of Instance and returned unchanged on every later read.
        /// </summary>
        public static FirmwareUpgradeModel Instance { get { return _instance ?? (_instance = new FirmwareUpgradeModel()); } }
        #endregion

        /// <summary>
        /// Full catalogue of device types. DeviceTypeList filters it by settings, and
        /// LoadFileAndSetDeviceType walks the filtered list in this order, so when several types
        /// accept a file the earliest one in this list wins.
        /// </summary>
        readonly MtObservableCollection<AbstractDeviceType> _DeviceTypeList =
            new MtObservableCollection<AbstractDeviceType>
            {
                new UniversalDeviceType(),
                new MatmosDeviceType(),
                new UCardDeviceType(),

                new Portavo902DeviceType(),
                new Portavo904DeviceType(),
                new Portavo907DeviceType(),

                new StratosA201DeviceType(),

                new StratosA402DeviceType(),
                new StratosA405DeviceType(),
                new StratosA451DeviceType(),

                new StratosA221DeviceType(),
                new StratosA231DeviceType(),

                new MemoRailAnalogDeviceType(),
                new MemoRailModbusDeviceType(),

                new SE680MSPDeviceType(),
            };

        /// <summary>
        /// Devices from the last search. SearchByDeviceType and ReScan clear it, and
        /// ValidateFoundDevices removes devices of the wrong type.
        /// </summary>
        readonly MtObservableCollection<AbstractDevice> _DeviceList = new MtObservableCollection<AbstractDevice>();
        readonly MtObservableCollection<ComPortObject> _ComPortsList = new MtObservableCollection<ComPortObject>();


        /// <summary>
        /// Static, so one handler per process. StartHandler returns early once this is set, and
        /// ReScan does nothing while it is null or the thread has ended.
        /// </summary>
        static Thread _handler = null;


        // Handler update status
        System.Timers.Timer _updateStatusTimer = null;
        /// <summary>
        /// True while LoadFileAndSetDeviceType runs. A second load is rejected meanwhile, and the
        /// FileValidateRunning step waits so validation does not see a half-built mainware entry.
        /// </summary>
        bool IsFileLoading = false;


        /// <summary>
        /// Published through ErrorId. Search, validation and update set it; ReScan and successful
        /// step changes reset it to NoError.
        /// </summary>
        internal enum ErrorState
        {
            NoError,
            OpenComError,
            WrongDevice,
            WrongFile,
            UpdateFailed

        };
        /// <summary>
        /// States of HandlerLoop. On the normal path they are visited in declaration order.
        /// FailedUpdate and UpdateCompleted both wait for Again.
        /// </summary>
        enum Step
        {
            Initial,
            ReadyForSearch,
            SearchRunning,
            ValidateDevices,
            ReadyForDeviceSelection,
            DeviceSelected,
            FileValidateRunning,
            ReadyForUpdate,
            UpdateRunning,
            FailedUpdate,
            UpdateCompleted
        };
        /// <summary>
        /// Written by the handler thread and also from outside by ReScan, DoFileLoad and
        /// LoadFileAndSetDeviceType. This is why HandlerLoop rechecks it after long calls.
        /// </summary>
        Step _step = Step.Initial;


        #region get_set
        public MtObservableCollection<ComPortObject> ComPortsList { get { return _ComPortsList; } }
        /// <summary>
        /// RunUpdate replaces this with a new object each time it runs. RefreshStatus does nothing
        /// while it is null.
        /// </summary>
        public UpdateStatus UpdateStatus
        {
            get { return (UpdateStatus)GetValue(); }
            set { SetValue(value); }
        }
        public string CurrentStep
        {
            get { return (string)GetValue() ?? ""; }
            set { SetValue(value); }
        }
        public ErrorState ErrorId
        {
            // GetValue yields null before the first set, so the fallback to NoError keeps the
            // unboxing cast from failing.
            get { return (ErrorState)(GetValue() ?? ErrorState.NoError); }
            set { SetValue(value); }
        }
        public string ErrorArg
        {
            get { return (string)GetValue() ?? ""; }
            set { SetValue(value); }
        }



        public AbstractDeviceType SelectedDeviceType
        {
            get { return (AbstractDeviceType)GetValue(); }
            set { SetValue(value); }
        }
        public AbstractDevice SelectedDevice
        {
            get { return (AbstractDevice)GetValue(); }
            set { SetValue(value); }
        }

        public string UpdateFileOrArchiveFileName
        {
            get { return (string)GetValue() ?? ""; }
            set { SetValue(value); }
        }
        public UpdateFile SelectedMainwareFile
        {
            get { return (UpdateFile)GetValue(); }
            set { SetValue(value); }
        }

        public List<UpdateFile> SelectedFiles
        {
            // When unset or set to null, a new empty list is returned and not stored. Adding to
            // that list therefore changes nothing. UserConfirmSubtype sets it to null.
            get { return (List<UpdateFile>)GetValue() ?? new List<UpdateFile>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Keeps only non-null, ticked entries of SelectedFiles. The list is rebuilt on every read,
        /// so the DeviceSelected step's repeated reads each scan again.
        /// </summary>
        public List<UpdateFile> SelectedFilesForUpdate
        {
            get
            {
                List<UpdateFile> files = new List<UpdateFile>();

                foreach (UpdateFile file in SelectedFiles)
                {
                    if (file != null && file.IsSelected)
                        files.Add(file);
                }

                return files;
            }
        }

        public ComPortObject SelectedComPort
        {
            get { return (ComPortObject)GetValue(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Rebuilt on every read. A type is included when PermittedDeviceTypes contains its
        /// MainDeviceTypeId, and every type is included while a debugger is attached.
        /// </summary>
        public MtObservableCollection<AbstractDeviceType> DeviceTypeList
        {
            get
            {
                MtObservableCollection<AbstractDeviceType> permittedDeviceTypes = new MtObservableCollection<AbstractDeviceType>();

                foreach (AbstractDeviceType s in _DeviceTypeList)
                {
                    if (Settings.Default.PermittedDeviceTypes.Contains(s.MainDeviceTypeId)//
                    || Debugger.IsAttached)
                        permittedDeviceTypes.Add(s);
                }
                return permittedDeviceTypes;
            }
        }
        public bool IsDebugging { get { return Debugger.IsAttached; } }
        public MtObservableCollection<AbstractDevice> DeviceList { get { return _DeviceList; } }

        public StorageCard.Management StorageCardManagement
        {
            get { return (StorageCard.Management)GetValue(); }
            set { SetValue(value); }
        }

        public bool FactoryMode { get { return Settings.Default.FactoryMode; } }

        #endregion get_set

        /// <summary>
        /// Runs HandlerLoop on a background thread at highest priority. A second call is a no-op
        /// because _handler stays set even after the thread ends, so a loop that died is not
        /// restarted here.
        /// </summary>
        public void StartHandler()
        {
            if (_handler != null)
                return;

            _handler = new Thread(HandlerLoop)
            {
                Name = GetType().Name + ".Handler",
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };

            _handler.Start();
        }

        /// <summary>
        /// Returns one entry per path, in path order. For card types the paths are not read: each
        /// entry of SelectedFiles is loaded in place by extension, and the returned array stays all
        /// null. For other types each path goes through CheckLoad, and the parsed ident data
        /// becomes a new UpdateFile that is checked against the selected type.
        /// </summary>
        public UpdateFile[] LoadFiles(string[] paths)
        {
            // Entries stay null when no type or device is selected. Callers that index [0] must
            // handle null.
            UpdateFile[] files = new UpdateFile[paths.Length];

            if (SelectedDeviceType == null)
                return files;

            if (SelectedDevice == null)
                return files;

            // Extensions are compared upper-cased, so ".hex" and ".HEX" match alike. A file with
            // an unknown extension loads nothing but is still ticked below.
            if (SelectedDeviceType.IsCardDevice)
            {
                foreach (UpdateFile file in SelectedFiles)
                {
                    try
                    {
                        if (Path.GetExtension(file.FileName).ToUpper() == ".LCR")
                        {
                            StorageCard.Management.DecodeFile(file.FilePath, (StorageCardUpdateFile)file);
                            StorageCard.Management.LoadFileHex(file.FilePath, (StorageCardUpdateFile)file);
                        }
                        else if (Path.GetExtension(file.FileName).ToUpper() == ".HEX")
                        {
                            StorageCard.Management.LoadFileHex(file.FilePath, (StorageCardUpdateFile)file);
                        }
                        else if (Path.GetExtension(file.FileName).ToUpper() == ".BIN")
                        {
                            StorageCard.Management.EncodeFile(file.FilePath, (StorageCardUpdateFile)file);
                        }
                        else if (Path.GetExtension(file.FileName).ToUpper() == ".BINX")
                        {
                            StorageCard.Management.EncodeFile(file.FilePath, (StorageCardUpdateFile)file);
                        }
                        else if (Path.GetExtension(file.FileName).ToUpper() == ".LCRI")
                        {
                            StorageCard.Management.DecodeFile(file.FilePath, (StorageCardUpdateFile)file);
                            StorageCard.Management.LoadBinx(file.FilePath, (StorageCardUpdateFile)file);
                        }
                        else if (Path.GetExtension(file.FileName).ToUpper() == ".ZIP")
                        {
                            StorageCard.Management.LoadArchive(file.FilePath, (StorageCardUpdateFile)file);
                        }

                    }
                    catch (NotSupportedException exc)
                    {
                        Trace.TraceError(exc.ToString());
                        file.IsValid = false;
                        file.IsValidated = true;
                        return files;
                    }
                    catch (FileFormatException exc)
                    {
                        Trace.TraceError(exc.ToString());
                        file.IsValid = false;
                        file.IsValidated = true;
                        return files;
                    }

                    // Reached only when loading did not throw, which includes unknown extensions.
                    file.IsSelected = true;
                }
                return files;
            }

            // If the device reports a second firmware without an update info block, the type's
            // fallback block is stored there so later steps have one.
            if (SelectedDevice != null && SelectedDevice.Firmwares.Count > 1 && SelectedDevice.Firmwares[1].UpdateInfoBlock == null)
            {
                SelectedDevice.Firmwares[1].UpdateInfoBlock = SelectedDeviceType.FallbackUpdateInfoBlock;
            }

            // Clears any earlier error before the loop. This method never sets an error itself;
            // CheckFileValidation does.
            ErrorId = ErrorState.NoError;

            for (int i = 0; i < paths.Length; i++)
            {
                // CheckLoad returns the 80-byte block that KBF_LoadHexFile filled, plus the Pta
                // combination that accepted the file. The block is parsed with
                // "BootloaderIdentBlockOld" when IdentVersion is 0, and with "IdentBlockOfPDA"
                // otherwise.
                byte[] load_result = CheckLoad(paths[i], out Pta proposedPta);

                if (load_result == null)
                {
                    // No combination accepted the file. The entry is marked validated, but IsValid
                    // keeps its default and no ident fields are set.
                    files[i] = new UpdateFile
                    {
                        FilePath = paths[i],
                        IsValidated = true,
                    };
                    continue;
                }
                                
                // load was ok, build result
                KbusCommandResult kcres = KbusCommandExecutor.BuildKbusCommandResult(load_result,
                    SelectedDeviceType.IdentVersion == 0 ? "BootloaderIdentBlockOld" : "IdentBlockOfPDA");

                string fileDeviceId = kcres.GetValueAsAscii("DeviceType");

                // The file's device id must pass CheckMainDeviceType against the selected type.
                // The three overrides below accept any main id instead.
                bool fileValid = AbstractDevice.CheckMainDeviceType(fileDeviceId, SelectedDeviceType.MainDeviceTypeId);

                if (SelectedDeviceType.IsUniversal)
                    fileValid = true; // All mains OK, Submode is obtained by download

                if (SelectedDeviceType is StratosA451DeviceType)
                    fileValid = true; // All mains OK, Submode is obtained by download

                if (SelectedDeviceType is StratosA221DeviceType)
                    fileValid = true; // All mains OK, Submode is obtained by download

                // DeviceTypeId2Pta maps the file's device id to a Pta, using the Pta found by
                // CheckLoad as the proposal. Universal types take the sub type name from the
                // file's FirmwareName field, and other types derive it from the device id.
                files[i] = new UpdateFile
                {
                    FilePath = paths[i],
                    DeviceTypeId = kcres.GetValueAsAscii("DeviceType"),
                    Version = kcres.GetValueAsVersion("FirmwareVersion"),
                    BuildNumber = kcres.GetValueAsVersion("BuildNumber").Trim(),
                    SubTypeName = SelectedDeviceType.IsUniversal ? kcres.GetValueAsAscii("FirmwareName") : SelectedDeviceType.GetSubTypeName(kcres.GetValueAsAscii("DeviceType")),
                    IsValid = fileValid,
                    IsValidated = true,
                    Pta = SelectedDeviceType.DeviceTypeId2Pta(kcres.GetValueAsAscii("DeviceType"), proposedPta)
                };
            }
            return files;
        }

        /// <summary>
        /// Tries (p, a) in the order (0,0), (0,1), (1,0), (1,1). For each pair it takes the
        /// device's firmware with last part 0 and with last part 1, primes the flasher with their
        /// ident and update info blocks, and loads the hex file. The first pair whose load returns
        /// KBF_OK or KBF_UNKOWN_SUCCESS wins, and proposedPta is that pair with last part 1.
        /// Example: if (0,0) has no ident block and (0,1) loads, the result is Pta(0,1,1). With no
        /// success it returns null and Pta(0,0,0).
        /// </summary>
        byte[] CheckLoad(string filePath, out Pta proposedPta)
        {
            foreach (byte p in new byte[] { 0, 1 })
            {
                foreach (byte a in new byte[] { 0, 1 })
                {
                    FirmwareDefinition boot = SelectedDevice.GetFirmwareForPta(new Pta(p, a, 0));
                    FirmwareDefinition app = SelectedDevice.GetFirmwareForPta(new Pta(p, a, 1));

                    // The ident block of the firmware with last part 1 is preferred over the one
                    // with last part 0. A missing update info block falls back to the type's
                    // default.
                    byte[] IB = app.IdentInfoBlock ?? boot.IdentInfoBlock;
                    byte[] UIB = app.UpdateInfoBlock ?? SelectedDeviceType.FallbackUpdateInfoBlock;

                    if (IB == null)
                    {
                        continue; // No IB, this comb is not included in device
                    }

                    ReturnCode returnCode = KbusFlasher.KBF_SetUpdateInfo(SelectedDeviceType.IdentVersion,
                                                                           IB, UIB);

                    if (returnCode != ReturnCode.KBF_OK)
                    {
                        Trace.TraceInformation("KBF_SetUpdateInfo failed, returnCode : {0}", returnCode);
                        continue;
                    }

                    // Buffer for the ident data the loader writes back. All calls in this class
                    // use the same 80-byte size.
                    byte[] load_result = new byte[80];
                    try
                    {
                        returnCode = KbusFlasher.KBF_LoadHexFile(new StringBuilder(filePath),
                                                             load_result);
                    }
                    catch (System.AccessViolationException exc)
                    {
                        Trace.TraceError(exc.Message);
                        continue;
                    }

                    if (returnCode != ReturnCode.KBF_OK && returnCode != ReturnCode.KBF_UNKOWN_SUCCESS)
                    {
                        Trace.TraceInformation("KBF_LoadHexFile failed, returnCode : {0}", returnCode);
                        continue;
                    }
                    
                    // Out parameters must be assigned on every return path, which is why the
                    // no-match path below sets Pta(0,0,0).
                    proposedPta = new Pta(p, a, 1);
                    return load_result;
                }
            }
            proposedPta = new Pta(0, 0, 0);
            return null;
        }
        /// <summary>
        /// Asks the user only when the mainware is a mainware type and its device id fails
        /// CheckSubDeviceType against the connected device. The dialog is shown through
        /// App.GuiInvoke. Declining clears both the mainware and the file list and returns false,
        /// so validation fails until new files are chosen.
        /// </summary>
        bool UserConfirmSubtype()
        {
            bool userConfirm = true;
            if (SelectedDevice == null)
                return false;

            if (SelectedMainwareFile.IsMainwareType
                && !AbstractDevice.CheckSubDeviceType(SelectedMainwareFile.DeviceTypeId, SelectedDevice.DeviceTypeId))
            {
                App.GuiInvoke(() =>
                {
                    userConfirm = MessageBoxResult.Yes == Xceed.Wpf.Toolkit.MessageBox.Show(MainWindow.MW, Translate.Get("WARNING_WrongSubType"), Translate.Get("WARNING"), MessageBoxButton.YesNo);
                });

                if (!userConfirm)
                {
                    SelectedMainwareFile = null;
                    SelectedFiles = null;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false on the first failure and true once every file has been stored or flashed.
        /// After connecting, it starts a 900 ms repeating timer that calls RefreshStatus, so
        /// progress updates while the blocking flasher calls run. Each return after the timer
        /// starts stops it first.
        /// </summary>
        public bool RunUpdate()
        {
            if (SelectedDevice == null)
                return false;

            UpdateStatus = new UpdateStatus();
            // Set here as well as in HandlerLoop, so LoadFileAndSetDeviceType refuses new files
            // during the update.
            _step = Step.UpdateRunning;

            if (!SelectedDevice.ConnectForUpdate())
                return false;

            // Any earlier timer is stopped before it is replaced, so two timers never refresh at
            // once.
            if (_updateStatusTimer != null)
                _updateStatusTimer.Stop();

            _updateStatusTimer = new System.Timers.Timer(900);
            _updateStatusTimer.AutoReset = true;
            _updateStatusTimer.Elapsed += (s, e) =>
            {
                RefreshStatus();
            };
            _updateStatusTimer.Start();


            // Card types store every entry of SelectedFiles, ticked or not. FirmwareCount counts
            // up toward FirmwareMax for progress, and an out-of-memory or IO error aborts the
            // update.
            if (SelectedDeviceType.IsCardDevice)
            {
                UpdateStatus.FirmwareMax = SelectedFiles.Count;
                foreach (UpdateFile file in SelectedFiles)
                {
                    UpdateStatus.FirmwareCount++;
                    try
                    {
                        StorageCardManagement.StoreFile((StorageCardUpdateFile)file);
                    }
                    catch (OutOfMemoryException ex)
                    {
                        Trace.TraceError(ex.ToString());
                        _updateStatusTimer.Stop();
                        return false;
                    }
                    catch (IOException ex)
                    {
                        Trace.TraceError(ex.ToString());
                        _updateStatusTimer.Stop();
                        return false;
                    }
                }
                _updateStatusTimer.Stop();
            }
            else
            {
                // prepare list objects for update process
                List<UpdateFile> updateFilesList;


                // #############################################################
                //   I) create list of all files selected for manual update
                // #############################################################
                updateFilesList = new List<UpdateFile>(SelectedFilesForUpdate);


                // ######################################################################
                //   II) insert mainware_file as first element of the createe list
                // ######################################################################
                if (SelectedMainwareFile != null)
                {
                    // The mainware goes first unless the first ticked file already has its Pta.
                    // Example: with mainware at (0,0,1), ticked files at (0,0,1),(0,1,1) stay two
                    // entries, while ticked files at (0,1,1),(1,0,1) become three with the
                    // mainware in front.
                    if (updateFilesList.Count == 0 || (updateFilesList.Count > 0 && !updateFilesList[0].Pta.Equal(SelectedMainwareFile.Pta)))
                        updateFilesList.Insert(0, SelectedMainwareFile);
                }

                UpdateStatus.FirmwareMax = updateFilesList.Count;
                foreach (UpdateFile file in updateFilesList)
                {
                    UpdateStatus.FirmwareCount++;
                    Trace.WriteLine(string.Format("RunUpdate {0}/{1}: {2}", UpdateStatus.FirmwareCount, UpdateStatus.FirmwareMax, file.FileName));
                    byte[] IB;
                    byte[] UIB = SelectedDevice.GetFirmwareForPta(file.Pta).UpdateInfoBlock;

                    // A null version means nothing is installed at the target yet. The ident block
                    // then comes from the firmware built from the file's P and T with last part 0,
                    // and the update aborts if that firmware has none.
                    if (SelectedDevice.GetFirmwareForPta(file.Pta).Version == null)
                    {
                        // No firmware yet, use Boot-Firmware IB as fallback
                        if (SelectedDevice.GetFirmwareForPta(new Pta(file.Pta.P, file.Pta.T, 0)).IdentInfoBlock == null)
                        {
                            Trace.TraceError("Cannot start update, because Ident not available from Boot PTA.");
                            _updateStatusTimer.Stop();
                            return false;
                        }
                        IB = SelectedDevice.GetFirmwareForPta(new Pta(file.Pta.P, file.Pta.T, 0)).IdentInfoBlock;
                    }
                    else
                    {
                        // Otherwise the target firmware's own ident block is used, falling back to
                        // the device's first firmware.
                        IB = SelectedDevice.GetFirmwareForPta(file.Pta).IdentInfoBlock ?? SelectedDevice.Firmwares[0].IdentInfoBlock;
                    }

                    if (IB == null)
                    {
                        Trace.TraceError("Cannot start update, because Ident not available.");
                        _updateStatusTimer.Stop();
                        return false;
                    }

                    // Only a target whose A is 1 falls back to the type's default update info
                    // block. Other targets keep whatever the device reported.
                    if (UIB == null && file.Pta.A == 1)
                    {
                        UIB = SelectedDeviceType.FallbackUpdateInfoBlock;
                    }

                    KbusFlasher.KBF_SetUpdateInfo(SelectedDeviceType.IdentVersion,
                                                  IB, UIB);

                    byte[] load_result = new byte[80];
                    ReturnCode returnCode = KbusFlasher.KBF_LoadHexFile(new StringBuilder(file.FilePath),
                                                         load_result);

                    // In a split HEX file the first call produces
                    // the ident block, the second call the loadable data.
                    if (returnCode == KBusFlasherTypes.ReturnCode.KBF_UNKOWN_SUCCESS)
                    {
                        KbusFlasher.KBF_SetUpdateInfo(SelectedDeviceType.IdentVersion,
                                                      load_result, UIB);
                        // The second load is primed with the first call's load_result as the ident
                        // block, which matches the split HEX case described above.
                        returnCode = KbusFlasher.KBF_LoadHexFile(new StringBuilder(file.FilePath),
                                                             load_result);
                    }

                    // Only KBF_OK continues here. A second KBF_UNKOWN_SUCCESS counts as failure
                    // and aborts with the remaining files untouched.
                    if (returnCode != ReturnCode.KBF_OK)
                    {
                        Trace.TraceInformation("KBF_LoadHexFile " + returnCode.ToString());
                        _updateStatusTimer.Stop();
                        return false;
                    }

                    // Receives the reply to the PTA write. The reply content is not read here.
                    byte[] response = new byte[100];
                    // Each file sends its own PTA before its own flash start, which runs only once the
                    // PTA is taken.
                    returnCode = KbusFlasher.KBF_KBusWritePTA(file.Pta.P, file.Pta.T, file.Pta.A, response);
                    // The flash start runs only when the PTA write returned KBF_OK. Failure of
                    // either call ends the whole update.
                    if (returnCode == ReturnCode.KBF_OK)
                        returnCode = KbusFlasher.KBF_StartFlashUpdate(0);

                    if (returnCode != ReturnCode.KBF_OK)
                    {
                        Trace.TraceInformation("KBF_StartFlashUpdate " + returnCode.ToString());
                        _updateStatusTimer.Stop();
                        return false;
                    }
                }

                _updateStatusTimer.Stop();
            }
            return true;
        }

        /// <summary>
        /// Ignored while an update runs or another load is in progress. It first publishes an
        /// invalid placeholder so the file name appears at once. Then it tries each permitted type
        /// with that type's fallback blocks. The first type whose parsed device id passes
        /// CheckMainDeviceType becomes SelectedDeviceType, gets a valid mainware entry, and _step
        /// moves to FileValidateRunning. If no type matches, the placeholder stays and the step is
        /// unchanged. The finally block clears the flag even when a flasher call throws.
        /// </summary>
        public void LoadFileAndSetDeviceType(string path)
        {
            if (_step == Step.UpdateRunning)
                return;

            if (IsFileLoading)
                return;
            IsFileLoading = true;


            try
            {
                SelectedMainwareFile = new UpdateFile
                {
                    DeviceTypeId = "",
                    FilePath = path,
                    Pta = new Utils.Pta(0, 0, 1),// in case of mainware PTA is always 0.0.1
                    Version = null,
                    BuildNumber = null,
                    SubTypeName = null,
                    IsValid = false
                };
                UpdateFileOrArchiveFileName = SelectedMainwareFile.FileName;



                foreach (AbstractDeviceType devicetype in DeviceTypeList)
                {
                    if (devicetype is Portavo902DeviceType)
                        continue; // too old, sdoes not support this way of detection

                    byte[] load_result = new byte[80];
                    // A type missing either fallback block cannot prime the flasher, so it is
                    // skipped.
                    if (devicetype.FallbackIdentBlock == null || devicetype.FallbackUpdateInfoBlock == null)
                    {
                        continue; // We dont'have all the info needed for detection, device uses not yet supported method to provide version
                    }
                    ReturnCode rc = KbusFlasher.KBF_SetUpdateInfo(devicetype.IdentVersion,
                                                                  devicetype.FallbackIdentBlock, devicetype.FallbackUpdateInfoBlock);

                    if (rc != ReturnCode.KBF_OK)
                    {
                        Trace.TraceInformation("KBF_SetUpdateInfo failed, returnCode : {0}", rc);
                        continue;
                    }

                    rc = KbusFlasher.KBF_LoadHexFile(new StringBuilder(path),
                                                         load_result);

                    // KBF_UNKOWN_SUCCESS is accepted here as well, as in CheckLoad, so the ident
                    // block from the first call of a split file is enough for detection.
                    if (rc != ReturnCode.KBF_OK && rc != ReturnCode.KBF_UNKOWN_SUCCESS)
                    {
                        Trace.TraceInformation("{0}: KBF_LoadHexFile NOK, returnCode : {1}", devicetype.DeviceTypeName, rc);
                        continue;
                    }

                    // load OK, build result
                    KbusCommandResult kcres = KbusCommandExecutor.BuildKbusCommandResult(load_result,
                        devicetype.IdentVersion == 0 ? "BootloaderIdentBlockOld" : "IdentBlockOfPDA");

                    string fileDeviceId = kcres.GetValueAsAscii("DeviceType");

                    if (!AbstractDevice.CheckMainDeviceType(fileDeviceId, devicetype.MainDeviceTypeId))
                    {
                        continue; // not my device type
                    }

                    // Changing the type here does not rescan devices. The handler validates the
                    // file against whatever device is selected.
                    SelectedDeviceType = devicetype;

                    SelectedMainwareFile = new UpdateFile
                    {
                        DeviceTypeId = fileDeviceId,
                        FilePath = path,
                        Pta = new Utils.Pta(0, 0, 1),// in case of mainware PTA is always 0.0.1
                        Version = kcres.GetValueAsVersion("FirmwareVersion"),
                        BuildNumber = kcres.GetValueAsVersion("BuildNumber").Trim(),
                        SubTypeName = SelectedDeviceType.GetSubTypeName(kcres.GetValueAsAscii("DeviceType")),
                        IsValid = true
                    };
                    UpdateFileOrArchiveFileName = SelectedMainwareFile.FileName;

                    // Set from the caller's thread. The handler picks it up on its next pass, once
                    // IsFileLoading is cleared in finally.
                    _step = Step.FileValidateRunning;
                    break;
                }
            }
            finally
            {
                IsFileLoading = false;
            }
        }


        /// <summary>
        /// Rebuilds DeviceList for the selected type. A COM-capable type makes one connect attempt
        /// on the selected port, and every path of that branch returns except a thread interrupt.
        /// The USB and HID searches below are therefore reached only for types without COM, or
        /// after an interrupt. The USB and HID branches each clear the list first, so a type with
        /// both keeps only the HID results.
        /// </summary>
        void SearchByDeviceType()
        {
            if (SelectedDeviceType == null)
                return;

            DeviceList.Clear();
            SelectedDevice = null; // just to avoid reseter

            if (SelectedDeviceType.CanComPort)
            {
                try
                {
                    // With no port chosen the search ends with an empty list, and SearchRunning
                    // keeps retrying.
                    if (SelectedComPort == null)
                    {
                        Trace.TraceInformation("No COM port selected.");
                        return;
                    }

                    try
                    {
                        DateTime tStart = DateTime.Now;
                        ComDevice device = ComDevice.Connect(SelectedComPort.Name, SelectedDeviceType);
                        TimeSpan timeConnect = DateTime.Now - tStart;
                        Trace.TraceInformation("Connect time spent: {0}", timeConnect.TotalMilliseconds.ToString());


                        if (device == null)
                            return;

                        ErrorId = ErrorState.NoError;
                        DeviceList.Add(device);
                        SelectedDevice = device;
                        return;
                    }
                    catch(System.IO.IOException ex)
                    {
                        // An IOException whose message does not end with the current port name, or
                        // one that arrives after the type dropped COM support, is taken to belong
                        // to an earlier selection. It is only traced; any other IOException sets
                        // OpenComError.
                        if (!ex.Message.EndsWith(SelectedComPort.Name) || !SelectedDeviceType.CanComPort)
                            Trace.TraceInformation("Suppressing IOException, because COM-Port canged or connection type changed to USB");
                        else
                        {
                            Trace.TraceError(ex.Message);
                            ErrorId = ErrorState.OpenComError;
                        }
                        return;
                    }
                    
                    

                    
                }
                catch (ThreadInterruptedException ex)
                {
                    //Thread was aborted by SelectedType-changed or window close
                    Trace.TraceInformation("Search interrupted: " + ex.Message);
                }
            }

            if (SelectedDeviceType.CanUsbPort)
            {
                DeviceList.Clear();

                foreach (KeyValuePair<string, HidConnectionInfo> kvp in UsbDevice.SearchDevices())
                {
                    UsbDevice device = UsbDevice.Discover(kvp.Key, SelectedDeviceType);
                    if (device != null)
                    {
                        DeviceList.Add(device);
                    }
                }
            }


            if (SelectedDeviceType.CanHidPort)
            {
                DeviceList.Clear();

                // An IOException from one HID device is traced, and discovery continues with the
                // rest.
                foreach (KeyValuePair<string, HidIdentification> kvp in HidDevice.SearchDevices())
                {
                    try
                    {
                        HidDevice device = HidDevice.Discover(kvp.Key, SelectedDeviceType);
                        if (device != null)
                        {
                            DeviceList.Add(device);
                        }
                    }
                    catch (System.IO.IOException ex)
                    {
                        Trace.TraceError(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Called from the update timer's thread. Flasher progress is refreshed for update devices
        /// and card progress for card devices; a type with both flags gets both.
        /// </summary>
        internal void RefreshStatus()
        {
            if (UpdateStatus == null)
                return;

            if (SelectedDeviceType.IsUpdateDevice)
                UpdateStatus.RefreshKbf();

            if (SelectedDeviceType.IsCardDevice)
                UpdateStatus.RefreshStorageCard(StorageCardManagement);
        }

        /// <summary>
        /// Set by the caller to start flashing from ReadyForUpdate. The handler clears it when it
        /// enters UpdateRunning, so one request runs one update.
        /// </summary>
        public bool LetsGo { get; set; } = false;
        /// <summary>
        /// Acknowledges a finished or failed update. The handler clears it when it acts on it.
        /// </summary>
        public bool Again { get; set; } = false;
        /// <summary>
        /// Write-only. Any assigned value sends the handler to FileValidateRunning on its next
        /// pass.
        /// </summary>
        public bool DoFileLoad { set { _step = Step.FileValidateRunning; } }

        /// <summary>
        /// Does nothing unless the handler thread is alive. It clears errors and devices, resets
        /// the COM transmitter, and marks the mainware for revalidation when the type changed. A
        /// COM type goes to ReadyForSearch after a type change or while no port is chosen; every
        /// other case goes straight to SearchRunning. Example: a COM type with a port and
        /// typeChanged false starts searching at once.
        /// </summary>
        public void ReScan(bool typeChanged)
        {
            if (_handler == null)
                return;

            if (!_handler.IsAlive)
                return;


            if (typeChanged && SelectedMainwareFile != null)
                SelectedMainwareFile.IsValidated = false;

            ErrorId = ErrorState.NoError;
            SelectedDevice = null;
            DeviceList.Clear();
            ComDevice.ResetTransmitter();

            if (SelectedDeviceType != null && SelectedDeviceType.CanComPort && typeChanged)
            {
                _step = Step.ReadyForSearch;
            }
            else 
            if (SelectedDeviceType != null && SelectedDeviceType.CanComPort && SelectedComPort == null)
            {
                _step = Step.ReadyForSearch;
            }
            else
                _step = Step.SearchRunning;
        }

        public bool IsSelectedCardDeviceType()
        {
            if (SelectedDeviceType != null && SelectedDeviceType.IsCardDevice)
                return true;

            return false;
        }

        public bool IsSelectedUniversalDeviceType()
        {
            if (SelectedDeviceType != null && SelectedDeviceType.IsUniversal)
                return true;

            return false;
        }

        /// <summary>
        /// ComDevice entries are refreshed with Discover before the check. Unless the type is
        /// universal, devices whose type id fails the main type check are removed. After a removal
        /// di is decremented so the device that moved into that index is not skipped. ErrorArg
        /// keeps the name of the last removed device, and WrongDevice is set only when no device
        /// remains.
        /// </summary>
        void ValidateFoundDevices()
        {
            if (DeviceList.Count == 0)
                return;

            for (int di = 0; di < DeviceList.Count; di++)
            {
                AbstractDevice device = DeviceList[di];

                // Checked per device because the type can be cleared from another thread during
                // the loop.
                if (SelectedDeviceType == null)
                {
                    continue;
                }

                if (device is ComDevice)
                    ((ComDevice)device).Discover();

                if (!SelectedDeviceType.IsUniversal && !AbstractDevice.CheckMainDeviceType(device.DeviceTypeId, SelectedDeviceType.MainDeviceTypeId))
                {
                    // This device NOT selected type, invalidate
                    Trace.TraceInformation("Found device with wrong DeviceTypeId: " + device.DeviceTypeId);

                    ErrorArg = device.DeviceName;
                    DeviceList.Remove(device);
                    --di;
                    continue;
                }

            }

            if (DeviceList.Count == 0)
            {
                ErrorId = ErrorState.WrongDevice;
            }
        }

        /// <summary>
        /// A mainware not yet validated is reloaded and replaced by the LoadFiles result. A null
        /// result or an invalid file stops the check, the latter with WrongFile. A sub type
        /// mismatch asks the user. The first ticked file that is invalid sets WrongFile and fails
        /// the check.
        /// </summary>
        bool CheckFileValidation()
        {
            // Nothing to validate, so the check fails without setting an error.
            if (SelectedFiles.Count == 0 && SelectedMainwareFile == null)
                return false;

            if (SelectedDevice == null)
                return false;

            // Becomes true once a valid mainware or any ticked file is seen. The first invalid
            // ticked file sets it back to false.
            bool anyValidFiles = false;

            if (SelectedMainwareFile != null)
            {
                if (!SelectedMainwareFile.IsValidated)
                {
                    // Replaces the mainware with the fresh LoadFiles result. For card types that
                    // result is null, so the check returns false below.
                    SelectedMainwareFile = LoadFiles(new string[1] { SelectedMainwareFile.FilePath })[0];
                }

                if (SelectedMainwareFile == null)
                    return false;

                if (!SelectedMainwareFile.IsValid)
                {
                    ErrorId = ErrorState.WrongFile;
                    return false;
                }


                anyValidFiles = true;


                if (SelectedDeviceType != null)
                {
                    // Only types with MustCheckSubType ask the user about a sub type mismatch.
                    if (SelectedDeviceType.MustCheckSubType)
                    {
                        if (!UserConfirmSubtype())
                        {
                            return false;
                        }
                    }
                }
            }

            foreach (UpdateFile file in SelectedFiles)
            {
                if (file == null)
                    continue;

                if (!file.IsSelected)
                    continue;

                // A ticked file counts before its validity is known; the check below reverts this
                // when the file turns out invalid.
                anyValidFiles = true;

                if (!file.IsValidated)
                {
                    // Card files are loaded in place; other files take the loaded file's validity.
                    file.IsValid = LoadFiles(new string[1] { file.FilePath })[0]?.IsValid ?? file.IsValid;
                    file.IsValidated = true;
                }


                if (!file.IsValid)
                {
                    ErrorId = ErrorState.WrongFile;
                    anyValidFiles = false;
                    break;
                }
            }

            return anyValidFiles;
        }

        /// <summary>
        /// Loops forever. Each pass publishes the step name as CurrentStep, runs one case, then
        /// sleeps 50 ms in SearchRunning and 100 ms otherwise. A typical run goes Initial,
        /// ReadyForSearch, SearchRunning, ValidateDevices, DeviceSelected, FileValidateRunning,
        /// ReadyForUpdate, UpdateRunning, UpdateCompleted. Any exception is traced and ends the
        /// thread, after which ReScan has no effect.
        /// </summary>
        public void HandlerLoop()
        {
            try
            {
                while (true)
                {
                    CurrentStep = _step.ToString();

                    switch (_step)
                    {
                        case Step.Initial:
                            // Waits until a type is chosen that can search USB or HID without a
                            // port, or a COM type that has a port.
                            if (SelectedDeviceType != null && ((SelectedDeviceType.CanUsbPort || SelectedDeviceType.CanHidPort) || (SelectedDeviceType.CanComPort && SelectedComPort != null)))
                            {
                                _step = Step.ReadyForSearch;
                            }

                            break;
                        case Step.ReadyForSearch:
                            // Only HID-capable types leave this step on their own. Others wait
                            // here until ReScan sets SearchRunning.
                            if (SelectedDeviceType.CanHidPort)
                                _step = Step.SearchRunning;

                            break;
                        case Step.SearchRunning:
                            SearchByDeviceType();

                            // ReScan may have moved _step from another thread during the search,
                            // so the result is left alone. An empty list keeps SearchRunning, so
                            // the search repeats every 50 ms.
                            if (_step != Step.SearchRunning)
                            {//User has changed device type
                                break;
                            }

                            if (DeviceList.Count > 0)
                            {
                                _step = Step.ValidateDevices;
                            }
                            break;
                        case Step.ValidateDevices:
                            ValidateFoundDevices();

                            if (_step != Step.ValidateDevices)
                            {//User has changed device type
                                break;
                            }

                            // One device is selected automatically, and several wait for the user.
                            // Zero devices stay in ValidateDevices until a ReScan.
                            if (DeviceList.Count == 1)
                            {
                                SelectedDevice = DeviceList[0];
                                _step = Step.DeviceSelected;
                            }

                            if (DeviceList.Count > 1)
                                _step = Step.ReadyForDeviceSelection;

                            break;
                        case Step.ReadyForDeviceSelection:
                            if (SelectedDevice != null)
                                _step = Step.DeviceSelected;
                            break;
                        case Step.DeviceSelected:
                            // For card types the selected HID device's storage card management is
                            // bound, and it is reassigned only when it is a different object.
                            if (SelectedDeviceType.IsCardDevice &&
                                !ReferenceEquals(StorageCardManagement, ((HidDevice)SelectedDevice).Management))
                                StorageCardManagement = ((HidDevice)SelectedDevice).Management;

                            // An unvalidated ticked file or mainware requests FileValidateRunning.
                            // CheckFileValidation still runs in this same pass and can move
                            // straight to ReadyForUpdate.
                            if (SelectedDevice != null && (SelectedFilesForUpdate.Count > 0 && !SelectedFilesForUpdate[0].IsValidated && (SelectedFiles.Count > 0 || SelectedMainwareFile != null)))
                                _step = Step.FileValidateRunning;

                            if (SelectedDevice != null && (SelectedMainwareFile != null && !SelectedMainwareFile.IsValidated))
                                _step = Step.FileValidateRunning;

                            if (CheckFileValidation())
                            {
                                ErrorId = ErrorState.NoError;
                                _step = Step.ReadyForUpdate;
                            }
                            break;
                        case Step.FileValidateRunning:

                            // Waits for LoadFileAndSetDeviceType to finish building the mainware.
                            if (IsFileLoading)
                                break;

                            // A lost device restarts the search. A failed check falls back to
                            // DeviceSelected, which retries validation on each pass.
                            if (SelectedDevice == null)
                                _step = Step.ReadyForSearch;
                            else if (CheckFileValidation())
                            {
                                ErrorId = ErrorState.NoError;
                                _step = Step.ReadyForUpdate;
                            }
                            else
                            {
                                _step = Step.DeviceSelected;
                            }
                            break;
                        case Step.ReadyForUpdate:

                            // Files cleared after validation send the loop back, to the search if
                            // the device is gone as well.
                            if (SelectedMainwareFile == null && SelectedFilesForUpdate.Count == 0)
                            {
                                if (SelectedDevice == null)
                                    _step = Step.ReadyForSearch;
                                else
                                    _step = Step.DeviceSelected;
                            }
                            if (SelectedMainwareFile != null && !SelectedMainwareFile.IsValid)
                                _step = Step.FileValidateRunning;


                            // Checked last, so a pending LetsGo overrides the step changes above
                            // in the same pass.
                            if (LetsGo)
                                _step = Step.UpdateRunning;

                            break;
                        case Step.UpdateRunning:
                            // Cleared before the update starts, so a request is consumed even when
                            // the update fails.
                            LetsGo = false;

                            if (!RunUpdate())
                            {
                                ErrorId = ErrorState.UpdateFailed;
                                _step = Step.FailedUpdate;
                            }
                            else
                            {
                                // On success the device is reset through the flasher, and the loop
                                // pauses one second before its next pass.
                                KbusFlasher.KBF_MakeReset();
                                _step = Step.UpdateCompleted;
                                Thread.Sleep(1000);
                            }
                            break;
                        case Step.FailedUpdate:
                        case Step.UpdateCompleted:
                            if (Again)
                            {
                                Again = false;

                                // In FactoryMode the flasher session is ended on the GUI thread
                                // and the devices are rescanned. LetsGo is set so the update
                                // starts again by itself once the next device and files reach
                                // ReadyForUpdate. Outside FactoryMode the loop returns to Initial
                                // with the error cleared.
                                if (FactoryMode)
                                {
                                    App.GuiInvoke(() =>
                                    {
                                        KbusFlasher.KBF_UpdateEnde();
                                    });

                                    ReScan(false);
                                    LetsGo = true;
                                }
                                else
                                {
                                    ErrorId = ErrorState.NoError;
                                    _step = Step.Initial;
                                }
                            }

                            break;
                        default:
                            // Reached only for a value outside the declared steps. Returning ends
                            // the thread.
                            return;
                    }

                    if (_step == Step.SearchRunning)
                        Thread.Sleep(50);
                    else
                        Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }


    }
}

/*
 * Finds and identifies a device over a serial port and prepares it for a firmware update. Connect
 * opens or reuses one static transmitter shared by all instances, sends GotoBootloader and
 * EndUpdate at 19200 baud, and returns a new instance that holds only the port name and
 * definition. Discover must follow: it picks a scan by the definition's IdentVersion, fills
 * Firmwares and DeviceTypeId, and on success disconnects and clears the shared transmitter.
 * ConnectForUpdate later opens its own transmitter to raise the baud rate, then opens the flasher
 * on the numeric part of the port name.
 */
using System;
using System.Diagnostics;
using System.IO;
using Landezo.DeviceCommunication;

#pragma warning disable SA1402

namespace ValteLin
{
    /// <summary>
    ///     Represents a device connected via Serial COM port.
    /// </summary>
    internal class ComDevice : AbstractDevice
    {
        /// <summary>
        /// Port name given to Connect; it is reused in DeviceName and parsed for its number by
        /// ConnectForUpdate.
        /// </summary>
        private string _comPortName;

        /// <summary>
        /// Shared by Connect and both Discover methods across every instance; null means no
        /// discovery connection exists, so Discover returns false until Connect has run.
        /// </summary>
        private static ComKbusTransmitter _discoveryTransmitter;

        /// <summary>
        ///     Resets the communications.
        /// </summary>
        public static void ResetTransmitter()
        {
            // With no transmitter this does nothing; clearing the field makes the next Connect
            // build a new one.
            if (_discoveryTransmitter != null)
            {
                _discoveryTransmitter.Disconnect();
                _discoveryTransmitter = null;
            }
        }


        /// <summary>
        ///     Discovers the device using the present Transmitter object and deviceDefinition.
        /// </summary>
        /// <returns>True, if no communication error occurred.</returns>
        public bool Discover()
        {
            // IdentVersion 0 uses the fixed two-block query, 1 and 2 share the PTA scan, and any
            // other value throws NotImplementedException rather than returning false.
            switch (DeviceDefinition.IdentVersion)
            {
                case 0:
                    return Discover_V0();
                case 2:
                case 1:
                    return Discover_V1();
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        ///     Sets a new DiscoveryTransmitter with the given comPortName, switches the device into the Bootloader and sets its
        ///     DeviceDefinition.
        /// </summary>
        /// <param name="comPortName">COM port name</param>
        /// <param name="deviceDefinition">Current device definition data</param>
        /// <returns>True, if the initialization was successful else False.</returns>
        public static ComDevice Connect(string comPortName, DeviceTypes.AbstractDeviceType deviceDefinition)
        {
            // A null definition returns null before any port is touched, so the shared transmitter
            // is left as it was.
            if (deviceDefinition == null) return null;

            // A transmitter left over from an earlier call is kept only for the same port.
            if (_discoveryTransmitter != null && _discoveryTransmitter.PortName != comPortName)
                ResetTransmitter();
            if (_discoveryTransmitter == null)
                _discoveryTransmitter = new ComKbusTransmitter(comPortName, false);
            try
            {
                // A transmitter that reports no connection is closed first and then reopened; if
                // reopening fails the method returns null and the transmitter stays in the field.
                if (!_discoveryTransmitter.IsConnected)
                {
                    _discoveryTransmitter.ComDisconnect();
                    if (!_discoveryTransmitter.ComConnect())
                    {
                        return null;
                    }
                }

                // Empfang starten
                _discoveryTransmitter.SetBaudrate(19200);
                // This short timeout applies only to the bootloader commands here; both Discover
                // methods raise it to 1500 before their ident queries.
                _discoveryTransmitter.SetTimeout(200);

                // Sprung in den Bootloader
                Trace.WriteLine("GotoBootloader send.");
                // An error result aborts with null, while the EndUpdate reply that follows is not
                // inspected.
                var result = KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "GotoBootloader", new byte[] { 0x58 },
                    true);
                if (result.IsErrorResult)
                {
                    return null;
                }

                Trace.WriteLine("GotoBootloader [bytes]: " + result.RawData.Length);

                KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "EndUpdate", new byte[] { }, true);

                // The new instance has no DeviceTypeId or firmwares yet; Discover fills them
                // through the transmitter still held in the static field.
                var deviceInfo = new ComDevice
                {
                    DeviceDefinition = deviceDefinition,
                    _comPortName = comPortName,
                    DeviceName = deviceDefinition.DeviceTypeName + " " + Localization.Translate.Get("ON") + " " +
                                 comPortName
                };
                return deviceInfo;
            }
            catch (IOException ex)
            {
                // IO and command failures both return null but keep the transmitter in the field,
                // so a later Connect on the same port reuses it.
                Trace.TraceError(ex.Message);
                return null;
            }
            catch (CommandException ex)
            {
                Trace.TraceError(ex.Message);
                return null;
            }
        }

        /// <summary>
        ///     Discovers the device using the present Transmitter object and deviceDefinition.
        /// </summary>
        /// <returns>True, if no communication error occurred.</returns>
        public bool Discover_V1()
        {
            // Without a transmitter left by Connect there is nothing to query, so the scan reports
            // failure.
            if (_discoveryTransmitter == null) return false;

            try
            {
                KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "EndUpdate", new byte[] { }, true);

                // 1500 ms replaces the 200 ms set in Connect for the ident and update queries of
                // the scan.
                _discoveryTransmitter.SetTimeout(1500);

                var pta = new Utils.Pta();
                // Block-Ident-Abfrage (Programm, Treiber, Admin)
                int subOrderError = 0;
                // The loop ends only through the break on the third consecutive one-byte 0x04
                // reply, or through an exception; each pass first selects the current PTA and then
                // queries it.
                while (true)
                {
                    Trace.WriteLine(string.Format("PTA: {0}", pta.ByteString));

                    // Built before the queries so that a copy of pta and the definition's main
                    // type id are already present when a one-byte reply adds it without an ident
                    // block.
                    var firmwareDefinition = new FirmwareDefinition
                    {
                        Pta = pta.Clone(),
                        DeviceTypeId = DeviceDefinition.MainDeviceTypeId
                    };
                    KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "SelectPTA", new[] { pta.P, pta.T, pta.A },
                        true);

                    KbusCommandResult result;
                    if (pta.A != 0) // Admin besitzen keine Update-Info
                    {
                        try
                        {
                            // A CommandException is turned into an error result, so a missing
                            // update block only logs a warning and the scan continues.
                            result = KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "UpdateInfo", new byte[] { },
                                false);
                        }
                        catch (CommandException)
                        {
                            Trace.TraceWarning($"{pta.ByteString}: UpdateInfoBlock not found.");
                            result = new KbusCommandResult(true, "UpdateInfo");
                        }

                        if (!result.IsErrorResult)
                        {
                            firmwareDefinition.UpdateInfoBlock = result.RawData;
                        }
                        else
                        {
                            Trace.TraceWarning($"{pta.ByteString}: UpdateInfoBlock not found.");
                        }
                    }

                    result = KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "IdentBlockOfPDA",
                        new[] { pta.P, pta.T, pta.A }, false);
                    // An error reply ends the scan as a communication error.
                    if (result.IsErrorResult)
                    {
                        throw new CommandException("IdentBlockOfPDA: kbus failed.");
                    }
                    else
                    {
                        // A one-byte reply carries no ident block. For 0x04, subOrderError 0 calls
                        // NextT, 1 calls NextP and 2 breaks; e.g. three 0x04 replies in a row run
                        // NextT, NextP, then end the scan.
                        if (result.RawData.Length == 1)
                        {
                            if (result.RawData[0] == 0x04)
                            {
                                if (subOrderError == 0) pta.NextT();
                                if (subOrderError == 1) pta.NextP();
                                if (subOrderError >= 2) break;
                                subOrderError++;
                            }
                            else
                            {
                                // Any other one-byte value still stores an entry with a name but
                                // no Version or BuildNumber, so its Exists is false; subOrderError
                                // is not reset on this path.
                                firmwareDefinition.SubTypeName = DeviceDefinition.IsUniversal
                                    ? result.GetValueAsAscii("FirmwareName")
                                    : DeviceDefinition.GetSubTypeName(firmwareDefinition.DeviceTypeId);
                                Firmwares.Add(firmwareDefinition);
                                pta.NextA();
                            }
                            continue;
                        }

                        // geraet ist da
                        subOrderError = 0;
                        // A full ident block overwrites the main type id set at creation with the
                        // type the device reports.
                        firmwareDefinition.DeviceTypeId = result.GetValueAsAscii("DeviceType");
                        firmwareDefinition.BuildNumber = result.GetValueAsVersion("BuildNumber").Trim();
                        firmwareDefinition.Version = result.GetValueAsVersion("FirmwareVersion");
                        firmwareDefinition.Pta = pta.Clone();
                        firmwareDefinition.SubTypeName = DeviceDefinition.IsUniversal
                            ? result.GetValueAsAscii("FirmwareName")
                            : DeviceDefinition.GetSubTypeName(result.GetValueAsAscii("DeviceType"));
                        firmwareDefinition.IdentInfoBlock = result.RawData;
                        // Entry 0,0,0 sets the device type first; entry 0,0,1 then overrides it
                        // and also sets DeviceName.
                        if (pta.Is(0, 0, 0))
                            DeviceTypeId = result.GetValueAsAscii("DeviceType");
                        if (pta.Is(0, 0, 1))
                        {
                            DeviceTypeId = result.GetValueAsAscii("DeviceType");
                            // If the 0,0,1 block reports an empty type, the first stored entry's
                            // type is used and this entry's version fields are nulled so it counts
                            // as not existing.
                            if (string.IsNullOrEmpty(DeviceTypeId))
                            {
                                DeviceTypeId = Firmwares[0].DeviceTypeId;
                                firmwareDefinition.Version = firmwareDefinition.BuildNumber = null;
                            }

                            DeviceName = DeviceDefinition.DeviceTypeName + " " + Localization.Translate.Get("ON") +
                                         " " + _comPortName;
                        }

                        Firmwares.Add(firmwareDefinition);
                        pta.NextA();
                    }
                }

                // Reaching here means the scan ended by its break; the shared transmitter is
                // closed and cleared, so another Discover needs a new Connect.
                _discoveryTransmitter.Disconnect();
                _discoveryTransmitter = null;
                return true;
            }
            catch (IOException ex)
            {
                // An IOException returns false with the transmitter still held, unlike the
                // CommandException branch below.
                Trace.TraceError(ex.Message);
                return false;
            }
            catch (CommandException ex)
            {
                _discoveryTransmitter.Disconnect();
                _discoveryTransmitter = null;

                Trace.TraceError(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// On success adds exactly two entries to Firmwares: index 0 for the block at PTA 0,0,0 and
        /// index 1 for the block at 0,0,1, which is the index ConnectForUpdate reads.
        /// </summary>
        public bool Discover_V0()
        {
            if (_discoveryTransmitter == null) return false;

            try
            {
                var result = KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "EndUpdate", new byte[] { }, true);

                _discoveryTransmitter.SetTimeout(1500);
                // If this query throws, result still holds the EndUpdate reply and is judged by
                // the same length test below.
                try
                {
                    result = KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "BootloaderIdentBlockOld",
                        new byte[] { }, false);
                }
                catch (CommandException)
                {
                    Trace.TraceWarning("BootloaderIdentBlockOld failed.");
                }

                // Only an 80-byte block counts as valid; otherwise null is stored at index 0 so
                // the second block still lands at index 1.
                if (!result.IsErrorResult && result.RawData.Length == 80)
                {
                    // ok
                    var firmwareDefinition = new FirmwareDefinition
                    {
                        Pta = new Utils.Pta(0, 0, 0),
                        UpdateInfoBlock = DeviceDefinition.FallbackUpdateInfoBlock,
                        IdentInfoBlock = result.RawData
                    };

                    Firmwares.Add(firmwareDefinition);
                    DeviceTypeId = result.GetValueAsAscii("DeviceType");
                }
                else
                {
                    Firmwares.Add(null);
                }

                result = KbusCommandExecutor.Exec(_discoveryTransmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "MainwareIdentBlockOld", new byte[] { },
                    false);

                Trace.WriteLine(result.CommandName + " [bytes]: " + result.RawData.Length);

                // The second block also needs a non-empty DeviceType; otherwise index 1 repeats
                // the index 0 entry, which may itself be null.
                if (!result.IsErrorResult && result.RawData.Length == 80 &&
                    !string.IsNullOrEmpty(result.GetValueAsAscii("DeviceType")))
                {
                    // ok
                    var firmwareDefinition = new FirmwareDefinition
                    {
                        BuildNumber = result.GetValueAsVersion("BuildNumber").Trim(),
                        Version = result.GetValueAsVersion("FirmwareVersion"),
                        DeviceTypeId = result.GetValueAsAscii("DeviceType"),
                        Pta = new Utils.Pta(0, 0, 1),
                        IdentInfoBlock = result.RawData,
                        UpdateInfoBlock = DeviceDefinition.FallbackUpdateInfoBlock
                    };

                    Firmwares.Add(firmwareDefinition);
                    DeviceTypeId = result.GetValueAsAscii("DeviceType");
                    DeviceName = DeviceDefinition.DeviceTypeName + " " + Localization.Translate.Get("ON") + " " +
                                 _comPortName;
                }
                else
                {
                    Firmwares.Add(Firmwares[0]);
                }


                _discoveryTransmitter.Disconnect();
                _discoveryTransmitter = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception returns false with the transmitter still held in the field.
                Trace.TraceError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Relies on the index 1 entry from discovery, whose UpdateInfo supplies the baud rate for
        /// both the device and the flasher.
        /// </summary>
        public override bool ConnectForUpdate()
        {
            // Example: "COM7" gives 7 for the flasher; a name that does not leave a plain number
            // after removing "COM" fails the parse and returns false.
            var strPort = _comPortName.Replace("COM", "");
            
            if (!int.TryParse(strPort, out var nPort)) return false;
            
            if (Firmwares.Count < 2 || Firmwares[1] == null) return false;
            var updateInfo = Firmwares[1].UpdateInfo;
            
            // Set transmission speed
            if (updateInfo.MaxBaudrate > 19200)
            {
                // Only for rates above 19200, the rate Connect uses, is the device first told the
                // new speed over a separate transmitter, which is disconnected before the flasher
                // opens the port.
                try
                {
                    var transmitter = new ComKbusTransmitter(_comPortName, true);
                    
                    if (!transmitter.ComConnect())
                    {
                        return false;
                    }
                    
                    transmitter.SetTimeout(1500);
                    
                    Trace.WriteLine("SetBaudrate to: " + updateInfo.MaxBaudrate);

                    // BitConverter produces the rate's bytes in the machine's byte order.
                    var result = KbusCommandExecutor.Exec(transmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "SetBaudrate",
                        BitConverter.GetBytes(updateInfo.MaxBaudrate), true);
                    if (result.IsErrorResult)
                    {
                        Trace.TraceError("SetBaudrate failed.");
                        transmitter.Disconnect();
                        return false;
                    }

                    transmitter.Disconnect();
                }
                catch (IOException ex)
                {
                    Trace.TraceError("SetBaudrate failed: " + ex.Message);
                    
                    return false;
                }
            }

            // The rate is passed even when it is 19200 or lower; a nonzero return is logged and
            // gives false.
            var ret = Types.KbusFlasher.KBF_OpenRSDevice(nPort, (int)updateInfo.MaxBaudrate, -1, -1);
            
            if (ret != 0)
            {
                Trace.TraceError("KBF_OpenRSDevice" + ret);
                return false;
            }

            return true;
        }
    }
}

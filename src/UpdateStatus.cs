/*
 * Progress model for a firmware update, exposed through view-model properties that fall back to
 * defaults when unset. RefreshStorageCard copies page counts from a storage-card Management
 * object. RefreshKbf polls the KbusFlasher status and estimates the remaining seconds by adding
 * two allowances to the time the DLL reports. It counts each allowance down while the matching
 * step is active, using per-status timestamps kept in _lastTime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ValteLin.Types;
using ValteLin.ViewModel;
using ValteLin.StorageCard;

namespace ValteLin
{
    internal class UpdateStatus : ViewModelBase
    {
        /// <summary>
        /// Seconds added to the estimate for the transmitter reset step; starts at 0.
        /// </summary>
        private int _restartWaitTime = 0;
        /// <summary>
        /// Seconds added for the CRC and erase steps, which both count down this one shared value.
        /// </summary>
        private int _otherWaitTime = 7;
        /// <summary>
        /// Set from the first positive DLL time; until then RefreshKbf updates only CurrentAction
        /// and the allowances.
        /// </summary>
        private int _totalTime;
        private readonly Dictionary<KBusFlasherTypes.ReturnCode, DateTime> _lastTime = new Dictionary<KBusFlasherTypes.ReturnCode, DateTime>();

        public int CurrentAction
        {
            get { return (int)(GetValue() ?? 80); }
            set { SetValue(value); }
        }

        public int UpdateCurrent
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int UpdatePercentages
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }
        public int UpdateMaximum
        {
            get { return (int)(GetValue() ?? 100); }
            set { SetValue(value); }
        }

        public int RemainingSecs
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int FirmwareCount
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int FirmwareMax
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public DateTime RemainingTime
        {
            get { return (DateTime)(GetValue() ?? new DateTime()); }
            set { SetValue(value); }
        }

        public void RefreshStorageCard(Management mng)
        {
            UpdateMaximum = mng.TotalPages;
            UpdateCurrent = mng.CurrentPages;
            if (UpdateCurrent > 0 && UpdateMaximum > 0)
            {
                // Integer percent with truncation, e.g. 37 of 120 pages gives 30.
                UpdatePercentages = (int)(UpdateCurrent / (double)UpdateMaximum * 100);
                CurrentAction = 90;
            }
            else
            {
                CurrentAction = 0;
                UpdatePercentages = 0;
            }
        }
        public void RefreshKbf()
        {
            int totalTime;
            uint totalPages, currentPages, sections;
            int currentAction;
            KbusFlasher.KBF_GetUpdateStatus(out currentAction, out totalPages, out currentPages, out sections, out totalTime);
            Trace.TraceInformation($"remaining [s]: {totalTime} totalPages {totalPages} currentPages {currentPages}");
            // Only these four statuses update CurrentAction; any other status keeps the previous
            // value.
            if (currentAction == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_CRC
                || currentAction == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_ERASE
                || currentAction == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH__WRITE
                || currentAction == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER)
                CurrentAction = currentAction;

            if (_totalTime == 0 && totalTime > 0)
            {
                _totalTime = totalTime + _otherWaitTime + _restartWaitTime;
                
            }
            // Each active step takes the seconds elapsed since its own previous poll off its
            // allowance.
            if (CurrentAction == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_CRC)
                _otherWaitTime = DecreaseTime(_otherWaitTime, KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_CRC);
            if (CurrentAction == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_ERASE)
                _otherWaitTime = DecreaseTime(_otherWaitTime, KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_ERASE);
            if (CurrentAction == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER)
                _restartWaitTime = DecreaseTime(_restartWaitTime, KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER);
            if (_totalTime > 0)
            {
                // For example, 40 s from the DLL with 7 s of other allowance and 0 s of reset
                // allowance left gives 47.
                RemainingSecs = totalTime + _restartWaitTime + _otherWaitTime;
                UpdateMaximum = (int)totalPages;
                // A negative sum returns here, leaving UpdateCurrent, the percentage and
                // RemainingTime from the previous call.
                if (RemainingSecs < 0)
                    return;
                // DateTime.MinValue plus the seconds, so the time of day can be displayed, e.g. 47
                // s gives 00:00:47.
                RemainingTime = new DateTime().AddSeconds(RemainingSecs);          
                UpdateCurrent = (int)currentPages;
                if (UpdateCurrent > 0 && UpdateMaximum > 0)
                    UpdatePercentages = (int)(UpdateCurrent / (double)UpdateMaximum * 100);
                else UpdatePercentages = 0;
            }
        }
        /// <summary>
        /// The first call for a status records the time and takes exactly one second off, with no
        /// floor. Later calls subtract the whole seconds elapsed and floor at 0, e.g. 7 minus 3
        /// gives 4 and 7 minus 9 gives 0.
        /// </summary>
        private int DecreaseTime(int inSecs, KBusFlasherTypes.ReturnCode status)
        {
            if (!_lastTime.ContainsKey(status))
            {
                _lastTime.Add(status, DateTime.Now);
                return inSecs - 1;
            }
            // Only whole seconds count: two polls 0.6 s apart subtract 0, and the timestamp still
            // moves forward.
            int outSecs = (int)((DateTime.Now.Ticks - _lastTime[status].Ticks) / TimeSpan.TicksPerSecond);
            _lastTime[status] = DateTime.Now;
            return inSecs - outSecs > 0 ? inSecs - outSecs : 0;
        }
    }
}

/*
 * Runs the backup screen. On construction it loads the system disk entries from CysariaUtils,
 * reads each mounted volume's total and used bytes, and flags the disk as dynamic from its
 * partition table. The save dialog picks the image path and rejects any drive letter that belongs
 * to the source disk. StartClone checks the disk, path, online-system flag and destination free
 * space, and can shrink the C: volume first. It then runs BackupPerformer on a worker task while a
 * one-second DispatcherTimer shows elapsed time, and performer events drive the status text and
 * the progress figure.
 */
using Duplicator.LogicCore;
using Duplicator.VSS;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Duplicator.Models;
using DiskAccessLibrary.Win32;
using System.Windows.Threading;
using DiskAccessLibrary;
using Duplicator.Helpers;
using System.Management;
using DeviceIOControlLib.Objects.Enums;

namespace Duplicator.ViewModel
{
    /// <summary>
    /// Per-run state (performer, stopwatch, timer, start time) is rebuilt in StartClone, while disk
    /// state (sizes, dynamic flag, selected entry) is rebuilt by InitialView.
    /// </summary>
    public class BackupViewModel : ViewModelBase
    {
        /// <summary>
        /// Created fresh for each run in StartClone, and set to null after a run that ends without
        /// error; CancelClone and the event handlers read it while a run is active.
        /// </summary>
        private BackupPerformer _backupPerformer;
        /// <summary>
        /// Each tick copies the stopwatch's elapsed time into CurrentTimeString; both are created
        /// per run and stopped by the TellUser methods.
        /// </summary>
        private DispatcherTimer _dispatcherTimer;
        private Stopwatch _stopwatch;
        /// <summary>
        /// Set just before the performer is built, so BackupPerformer_UpdateStatus measures speed
        /// from the start of the run.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Running sum of blockSectors from progress events; it returns to zero when an event
        /// reports both counts as zero.
        /// </summary>
        private UInt64 _bytesCopiedSoFar;
        /// <summary>
        /// Mirrored into Application.Current.Properties["IsRunning"] so code outside this view
        /// model can see whether PerformBackup is executing.
        /// </summary>
        private bool _isRunning;

        private DiskInfo _sourceInfo;
        private Disk sourceDisk;
        /// <summary>
        /// Placeholder path; any SelectedPath without ":\" counts as no destination, which is how
        /// StartClone and DisableUI tell it apart from a real file.
        /// </summary>
        private const string _pathTip = "Selecting destination disk.";
        /// <summary>
        /// Total and used bytes of the volume whose letter is C, captured in InitialSourceDiskInfo
        /// and used by StartClone to size the shrink.
        /// </summary>
        UInt64 sourceOSSpace = 0;
        UInt64 sourceOSUsedSpace = 0;
        /// <summary>
        /// Passed to BackupPerformer so the image is made knowing whether the system volume was
        /// shrunk.
        /// </summary>
        bool shrinkUsed = false;
        /// <summary>
        /// Set by InitialSourceDiskInfo from the partition table; StartClone refuses to run while
        /// it is true.
        /// </summary>
        bool isDynamicDisk = false;
        /// <summary>
        /// Commands are created on first access and then reused, so bindings always see the same
        /// instance.
        /// </summary>
        public RelayCommand SelectedPathCommand
        {
            get
            {
                if (selectedPathCommand == null)
                    selectedPathCommand = new RelayCommand(() => SelectedTargetPath());
                return selectedPathCommand;
            }
        }
        public RelayCommand StartCommand
        {
            get
            {
                if (startCommand == null)
                    startCommand = new RelayCommand(() => StartClone());
                return startCommand;
            }
        }
        public RelayCommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                    cancelCommand = new RelayCommand(() => CancelClone());
                return cancelCommand;
            }
        }
        private RelayCommand selectedPathCommand;
        private RelayCommand startCommand;
        private RelayCommand cancelCommand;

        private ObservableCollection<DiskItem> _sourceDisk;
        public ObservableCollection<DiskItem> SourceDisk
        {
            get
            {
                return _sourceDisk;
            }
            set
            {
                _sourceDisk = value;
                RaisePropertyChanged("SourceDisk");
            }
        }

        private ObservableCollection<DiskItem> _targetDisk;
        public ObservableCollection<DiskItem> TargetDisk
        {
            get
            {
                return _targetDisk;
            }
            set
            {
                _targetDisk = value;
                RaisePropertyChanged("TargetDisk");
            }
        }

        private DiskItem _selectedSourceDisk;
        public DiskItem SelectedSourceDisk
        {
            get
            {
                return _selectedSourceDisk;
            }
            set
            {
                _selectedSourceDisk = value;
                RaisePropertyChanged("SelectedSourceDisk");
            }
        }
        private List<DiskInfo> _sourceDiskInfos;

        private int _indexSourceDisk;
        public int IndexSourceDisk
        {
            get
            {
                return _indexSourceDisk;
            }
            set
            {
                _indexSourceDisk = value;
                RaisePropertyChanged("IndexSourceDisk");
            }
        }

        private bool _sourceDiskEnable;
        public bool SourceDiskEnable
        {
            get
            {
                return _sourceDiskEnable;
            }
            set
            {
                _sourceDiskEnable = value;
                RaisePropertyChanged("SourceDiskEnable");
            }
        }

        private bool _startEnable;
        public bool StartEnable
        {
            get
            {
                return _startEnable;
            }
            set
            {
                _startEnable = value;
                RaisePropertyChanged("StartEnable");
            }
        }

        private bool _cancelEnable;
        public bool CancelEnable
        {
            get
            {
                return _cancelEnable;
            }
            set
            {
                _cancelEnable = value;
                RaisePropertyChanged("CancelEnable");
            }
        }

        private double _currentProgress;

        /// <summary>
        /// Shows progress as a whole number with no decimals; there is no setter, so every change
        /// to _currentProgress must raise this name by hand.
        /// </summary>
        public string CurrentProgressString
        {
            get
            {
                return string.Format("{0:0}", _currentProgress);
            }
        }

        private string _currentTimeString;

        public string CurrentTimeString
        {
            get
            {
                return _currentTimeString;
            }

            set
            {
                _currentTimeString = value;
                RaisePropertyChanged("CurrentTimeString");
            }
        }

        private string _selectedPath;
        public string SelectedPath
        {
            get
            {
                return _selectedPath;
            }
            set
            {
                _selectedPath = value;
                RaisePropertyChanged("SelectedPath");
            }
        }
        private string _status;
        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                RaisePropertyChanged("Status");
            }
        }

        private string _sourceDetail;
        public string SourceDetail
        {
            get
            {
                return _sourceDetail;
            }
            set
            {
                _sourceDetail = value;
                RaisePropertyChanged("SourceDetail");
            }
        }

        private string _targetDetail;
        public string TargetDetail
        {
            get
            {
                return _targetDetail;
            }
            set
            {
                _targetDetail = value;
                RaisePropertyChanged("TargetDetail");
            }
        }

        /// <summary>
        /// Bindings depend on the exact spelling "ProgresslVisibility", so the string passed to
        /// RaisePropertyChanged must match the property name.
        /// </summary>
        Visibility progresslVisibility;
        public Visibility ProgresslVisibility
        {
            get
            {
                return progresslVisibility;
            }
            set
            {
                progresslVisibility = value;
                RaisePropertyChanged("ProgresslVisibility");
            }
        }

        private bool _shrinklChecked;
        public bool ShrinklChecked
        {
            get
            {
                return _shrinklChecked;
            }
            set
            {
                _shrinklChecked = value;
                RaisePropertyChanged("ShrinklChecked");
            }
        }
        private bool _shrinklEnable;
        public bool ShrinklEnable
        {
            get
            {
                return _shrinklEnable;
            }
            set
            {
                _shrinklEnable = value;
                RaisePropertyChanged("ShrinklEnable");
            }
        }
        private string _pathAbbr = "";
        public string PathAbbr
        {
            get
            {
                return this._pathAbbr;
            }
            set
            {
                this._pathAbbr = value;
                base.RaisePropertyChanged("PathAbbr");
            }
        }
        /// <summary>
        /// Rebuilds the whole view from scratch, re-reading disks and volume sizes and resetting
        /// the destination to the placeholder.
        /// </summary>
        private void Refresh()
        {
            InitialView();
        }
        /// <summary>
        /// Shows a save dialog for an .img file; cancelling leaves itemName empty, so the
        /// placeholder comes back. Long paths are cut for display: a 30-character path shows its
        /// first 26 characters plus " .....", and the 27-character placeholder is never cut by the
        /// 40-character rule.
        /// </summary>
        private async void SelectedTargetPath()
        {
            string itemName = "";
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Cursor Files|*.img";
            bool? flag = saveFileDialog.ShowDialog();
            if (flag.GetValueOrDefault())
                itemName = saveFileDialog.FileName.Trim();
            if (itemName.Equals(""))
            {
                SelectedPath = _pathTip;
                PathAbbr = _pathTip.Length > 40 ? " " + _pathTip.Substring(0, 40) + " ..." : _pathTip;
            }
            else
            {
                SelectedPath = itemName;
                PathAbbr = itemName.Length > 26 ? " " + itemName.Substring(0, 26) + " ....." : itemName;
            }
            // The placeholder and paths without a drive letter stop here, so no drive checks run
            // on them.
            if (!SelectedPath.Contains(":\\"))
                return;

            // The first two characters, for example "D:", are compared with the source volume
            // names, which have the same form because InitialSourceDiskInfo strips ":" from them
            // to get a single letter.
            string driveLetter = SelectedPath.Substring(0, 2);
            for (int i = 0; i < _sourceDiskInfos[0].mountDevice.Count; i++)
            {
                if (driveLetter.Equals(_sourceDiskInfos[0].mountDevice[i].volumeName))
                {
                    await Msg.Info("Destination path can not be the same with source disk.", false);
                    SelectedPath = _pathTip;
                    PathAbbr = _pathTip.Length > 40 ? " " + _pathTip.Substring(0, 40) + " ..." : _pathTip;
                    return;
                }
            }
            // DriveInfo is built from the single drive letter; its free and total bytes fill the
            // destination summary.
            var target = new DriveInfo(itemName.Substring(0, 1));
            if (target != null)
            {
                string freeSpaceString = Help.GetSizeString(target.AvailableFreeSpace);
                string totalSizeString = Help.GetSizeString(target.TotalSize);
                TargetDetail = itemName.Substring(0, 2) + " " + freeSpaceString + " of " + totalSizeString + " free";
            }
        }
        /// <summary>
        /// Puts the screen back in its idle state and zeroes progress; it runs at start-up and
        /// again when a run fails, succeeds or is cancelled.
        /// </summary>
        private void EnableUI()
        {
            SourceDiskEnable = true;
            StartEnable = true;
            CancelEnable = false;
            ShrinklEnable = true;
            _currentProgress = 0;
            SourceDetail = "";
            TargetDetail = "";
            RaisePropertyChanged("CurrentProgressString");
        }
        /// <summary>
        /// Locks the inputs for the run and refreshes the destination's free space just before
        /// copying starts.
        /// </summary>
        private void DisableUI()
        {
            SourceDiskEnable = false;
            StartEnable = false;
            CancelEnable = true;
            ShrinklEnable = false;
            ProgresslVisibility = Visibility.Visible;
            if (SelectedPath.Contains(":\\"))
            {
                var target = new DriveInfo(SelectedPath.Substring(0, 1));
                if (target != null)
                {
                    string freeSpaceString = Help.GetSizeString(target.AvailableFreeSpace);
                    string totalSizeString = Help.GetSizeString(target.TotalSize);
                    TargetDetail = SelectedPath.Substring(0, 2) + " " + freeSpaceString + " of " + totalSizeString + " free";
                }
            }
        }

        public BackupViewModel()
        {
            InitialView();
        }

        /// <summary>
        /// Only entries reported for "System" are listed, and the first one is selected. With no
        /// entries the disk value stays -1, and the swallowed exception leaves sourceDisk null;
        /// StartClone opens the disk again anyway.
        /// </summary>
        private void InitialView()
        {
            SourceDisk = new ObservableCollection<DiskItem>();

            CysariaUtils utils = new CysariaUtils();
            _sourceDiskInfos = utils.getDiskInfos("System");
            foreach (var diskInfo in _sourceDiskInfos)
            {
                SourceDisk.Add(diskInfo.diskItem);
            }

            var selectedSourceDiskValue = -1;
            if (SourceDisk.Count > 0)
            {
                SelectedSourceDisk = _sourceDiskInfos[0].diskItem;
                selectedSourceDiskValue = SelectedSourceDisk.diskValue;
                _sourceInfo = _sourceDiskInfos[IndexSourceDisk];
            }

            sourceDisk = null;
            try
            {
                sourceDisk = new PhysicalDisk(selectedSourceDiskValue);
            }
            catch (Exception)
            {
            }
            EnableUI();
            ProgresslVisibility = Visibility.Hidden;
            // Source details must be computed before the target reset so the dynamic-disk flag and
            // C: sizes are ready before the user can press Start.
            InitialSourceDiskInfo();
            InitialTargetDiskInfo();
        }

        /// <summary>
        /// Builds the source summary and per-volume shrink room. shrinkSize is the volume size
        /// minus 130% of the used bytes, in MiB: for a 100 GiB volume with 40 GiB used, 52 GiB is
        /// kept and 48 GiB = 49152 MiB can be freed.
        /// </summary>
        private void InitialSourceDiskInfo()
        {
            if (_sourceInfo == null) return;
            char driveLetter = 'C';
            SourceDetail = "Capacity : " + Help.GetSizeString(_sourceInfo.physicalDisk.Size) + " \r";
            foreach (MountDevice item in _sourceInfo.mountDevice)
            {
                // volumeName such as "C:" becomes the char 'C'; char.Parse needs exactly one
                // character to remain.
                driveLetter = char.Parse(item.volumeName.Replace(":", ""));
                item.volumeSize = Help.DriveTotalBytes(item.volumeName);
                item.volumeUsedSize = Help.DriveUsedBytes(item.volumeName);
                item.shrinkSize = (item.volumeSize - (UInt64)Math.Ceiling(item.volumeUsedSize * 1.30)) / 1024 / 1024;
                SourceDetail += item.volumeName + " " + (item.volumeSize == 0 ? "0" : Help.GetSizeString((long)item.volumeSize)) + ", Used space : " + (item.volumeUsedSize == 0 ? "0" : Help.GetSizeString((long)item.volumeUsedSize)) + "\r";
                // Only the C volume's figures are kept for the shrink calculation in StartClone.
                if (driveLetter == 'C')
                {
                    sourceOSSpace = item.volumeSize;
                    sourceOSUsedSpace = item.volumeUsedSize;
                }
            }
            // Both flags are reset on every refresh so a previous disk's result does not carry
            // over.
            shrinkUsed = false;
            isDynamicDisk = false;
            // On MBR disks, any entry whose type byte equals 66 marks the disk as dynamic for this
            // code; the first match ends the scan.
            if (_sourceInfo.diskLayout.PartitionStyle == PartitionStyle.MBR)
            {
                for (int i = 0; i < _sourceInfo.diskLayout.PartitionEntry.Length; i++)
                {
                    if (_sourceInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == 66)
                    {
                        isDynamicDisk = true;
                        break;
                    }
                }
            }
            else
            {
                // On GPT disks, the partition type GUID is compared with
                // Constants.PARTITION_LDM_GUID instead.
                for (int i = 0; i < _sourceInfo.diskLayout.PartitionEntry.Length; i++)
                {
                    if (_sourceInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_LDM_GUID)
                    {
                        isDynamicDisk = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the destination to the placeholder, which makes StartClone refuse to run until a
        /// real path is chosen.
        /// </summary>
        private void InitialTargetDiskInfo()
        {

            SelectedPath = _pathTip;
            PathAbbr = _pathTip.Length > 40 ? " " + _pathTip.Substring(0, 40) + " ..." : _pathTip;
        }
        /// <summary>
        /// Checks run in a fixed order: disk selected, disk opens, not dynamic, destination chosen,
        /// online system, enough free space. After that the user confirms the shrink or no-shrink
        /// mode, and only then is the UI locked and the performer started.
        /// </summary>
        private async void StartClone()
        {
            if (SelectedSourceDisk == null)
            {
                await Msg.Info("Source disk not found.", false);
                return;
            }
            // The physical disk is opened again at Start, so a failure here aborts with a message.
            var sourceDiskValue = SelectedSourceDisk.diskValue;
            try
            {
                sourceDisk = new PhysicalDisk(sourceDiskValue);
            }
            catch (Exception)
            {
                await Msg.Info("Source disk not found.", false);
                return;
            }

            if (isDynamicDisk)
            {
                await Msg.Info("Dynamic Disk Backup is not supported. Please check it.", false);
                return;
            }
            if (!SelectedPath.Contains(":\\"))
            {
                await Msg.Info("Please select a destination image file.", false);
                return;
            }
            if (!_sourceDiskInfos[IndexSourceDisk].IsOnlineSystem)
            {
                await Msg.Info("The source disk is not an On-Line OS System. Please check it.", false);
                return;
            }
            CysariaUtils utils = new CysariaUtils();
            // The newly opened disk is stored on the shared DiskInfo that BackupPerformer
            // receives.
            _sourceInfo.physicalDisk = sourceDisk;

            // backupSize is the sum of used bytes over all source volumes, and the destination
            // must have at least 120% of it free: 50 GiB used needs 60 GiB available.
            UInt64 backupSize = 0;
            long shrinkSize = 0;
            var target = new DriveInfo(SelectedPath.Substring(0, 1));
            if (target != null)
            {
                foreach (MountDevice item in _sourceInfo.mountDevice)
                {
                    backupSize += Help.DriveUsedBytes(item.volumeName);
                }
                if (target.AvailableFreeSpace < backupSize * 1.20)
                {
                    await Msg.Info("Destination disk space is not enough, please check it.", false);
                    return;
                }
            }
            // The first shrink targets 130% of C: used space, in MiB. If C:'s total size is
            // unchanged afterwards, a second attempt keeps a 150% margin: with 100 GiB total and
            // 40 GiB used, that frees 40 GiB = 40960 MiB.
            if (ShrinklChecked)
            {
                shrinkUsed = true;
                var isConfirmed = await Msg.Question("Source Disk will be shrinked for recovering to small capacity disk.", false);
                if (isConfirmed)
                {
                    shrinkSize = (long)(sourceOSSpace - Math.Ceiling(sourceOSUsedSpace * 1.30)) / 1024 / 1024;

                    utils.shrinkDiskSize(_sourceInfo.diskItem.diskValue, shrinkSize);
                    UInt64 totalSpace = Help.DriveTotalBytes("C:");
                    if (sourceOSSpace == totalSpace)
                    {
                        shrinkSize = (long)(sourceOSSpace - Math.Ceiling(sourceOSUsedSpace * 1.50)) / 1024 / 1024;
                        utils.shrinkDiskSize(_sourceInfo.diskItem.diskValue, shrinkSize);
                    }
                    // As in Clone, the layout is reread so the header carries the new partition
                    // sizes, and the shrunk size is stored on the C: volume for Recovery.
                    _sourceInfo.diskLayout = utils.getDiskPartition(_sourceInfo.diskItem.diskValue);
                    _sourceInfo.mountDevice.Find(m => m.volumeName == "C:").volumeSizeShrinked = Help.DriveTotalBytes("C:");
                }
                else
                    return;
            }
            else
            {
                // Without shrinking, the user must confirm that the image is only for a disk of
                // the same or larger size; declining ends Start with nothing changed.
                shrinkUsed = false;
                var isConfirmed = await Msg.Question("Backup only for recover to the same or larger capacity disk.", false);
                if (!isConfirmed)
                    return;
            }

            // The UI is locked before the performer exists, so Start cannot be pressed twice while
            // the run is being set up.
            DisableUI();
            try
            {
                _startTime = DateTime.Now;
                _backupPerformer = new BackupPerformer(_sourceInfo, SelectedPath, shrinkUsed);
                // Handlers are attached before the run starts, so the first partition and progress
                // events are not missed.
                _backupPerformer.BackupFailed += BackupPerformer_Failed;
                _backupPerformer.BackupFinished += BackupPerformer_Finished;
                _backupPerformer.BackupedSectorsOfItem += BackupPerformer_Percentaged;
                _backupPerformer.BackupPartitionCount += BackupPerformer_UpdatePartition;
                _stopwatch = new Stopwatch();
                _dispatcherTimer = new DispatcherTimer();
                _dispatcherTimer.Tick += BackupDispatcherTimerTick;
                // A one-second interval matches the hh:mm:ss resolution of CurrentTimeString.
                _dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
                // Returns only after PerformBackup has returned on the worker thread.
                await RunCloneProcess();
                // shrinkSize is non-zero only when a shrink was confirmed, and
                // extendSourceDiskSize then runs once the run has returned from PerformBackup,
                // whatever its outcome.
                if (shrinkSize > 0)
                {
                    utils.extendSourceDiskSize(_sourceInfo.diskItem.diskValue);
                }
                // When HadError is set, BackupPerformer_Failed has already shown the error and
                // re-enabled the UI, so nothing more is reported here.
                if (!_backupPerformer.HadError)
                {
                    if (_backupPerformer.HasBeenCanceled)
                    {
                        EnableUI();
                        _backupPerformer = null;
                        await Msg.Info("Backup has been canceled.", false);
                    }
                    else
                    {
                        _backupPerformer = null;
                        var isConfirmed = await Msg.Info("Disk Backup has completed !! ", false);
                        if (!isConfirmed)
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the performer or from the run surface here as a message
                // box, after the running flag, the timing and the UI are reset and a shrunk source
                // is extended back.
                _isRunning = false;
                Application.Current.Properties["IsRunning"] = _isRunning;
                _stopwatch?.Stop();
                _dispatcherTimer?.Stop();
                EnableUI();
                if (shrinkSize > 0)
                    utils.extendSourceDiskSize(_sourceInfo.diskItem.diskValue);
                await Msg.Info("Error Message : " + ex.Message, false);

            }


        }

        /// <summary>
        /// Reads the stopwatch only while it runs, so the last shown time stays fixed once the run
        /// has stopped.
        /// </summary>
        private void BackupDispatcherTimerTick(object sender, EventArgs e)
        {
            if (_stopwatch.IsRunning)
            {
                TimeSpan ts = _stopwatch.Elapsed;
                CurrentTimeString = String.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
            }
        }
        /// <summary>
        /// Stops the clock and timer before unlocking the UI, so the elapsed time shown is the
        /// final one.
        /// </summary>
        private void TellUserBackupFailed(string message)
        {
            Status = message;
            _stopwatch.Stop();
            _dispatcherTimer.Stop();
            EnableUI();
        }
        /// <summary>
        /// Same steps as the failure path, with a different status message.
        /// </summary>
        private void TellUserBackupSucceeded(string message)
        {
            Status = message;
            _stopwatch.Stop();
            _dispatcherTimer.Stop();
            EnableUI();
        }
        /// <summary>
        /// The stopwatch and timer start on the calling thread before the worker starts, because
        /// DispatcherTimer belongs to the dispatcher that created it. The app-wide IsRunning flag
        /// is true only while PerformBackup executes.
        /// </summary>
        private async Task RunCloneProcess()
        {
            Status = "";
            _stopwatch.Start();
            _dispatcherTimer.Start();

            await Task.Run(() =>
            {
                Status = "Performing backup...";
                _isRunning = true;
                Application.Current.Properties["IsRunning"] = _isRunning;
                _backupPerformer.PerformBackup();
                _isRunning = false;
                Application.Current.Properties["IsRunning"] = _isRunning;
            });
        }
        /// <summary>
        /// After confirmation, a running backup is cancelled and awaited; otherwise this instance's
        /// handlers are detached from the performer.
        /// </summary>
        private async void CancelClone()
        {
            var isCancel = await Msg.Question("Are you sure you want to cancel ? ", false);
            // The performer is null when the backup ended while the question was open.
            if (isCancel && _backupPerformer != null)
            {
                if (_backupPerformer.IsRunning)
                {
                    await _backupPerformer.CancelAsync();
                }
                else
                {
                    _backupPerformer.BackupFailed -= BackupPerformer_Failed;
                    _backupPerformer.BackupFinished -= BackupPerformer_Finished;
                    _backupPerformer.BackupedSectorsOfItem -= BackupPerformer_Percentaged;
                    _backupPerformer.BackupPartitionCount -= BackupPerformer_UpdatePartition;
                }
            }

        }

        /// <summary>
        /// Speed is bytes so far divided by whole seconds since _startTime, with at least 1 second:
        /// 600 MiB after 60 s gives 10 MiB/s.
        /// </summary>
        private void BackupPerformer_UpdateStatus(long currentPosition, long numberOfUnrecoveredSectors)
        {
            int timeDifferenceInSeconds = (int)((DateTime.Now - _startTime).TotalSeconds);
            timeDifferenceInSeconds = Math.Max(timeDifferenceInSeconds, 1);
            long recoverySpeedInBytes = currentPosition / timeDifferenceInSeconds;

            Console.WriteLine(String.Format("Speed: {0}/s \n", Help.GetSizeString(recoverySpeedInBytes)) +
                              String.Format("Position: {0:###,###,###,###,##0} \n", currentPosition) +
                              String.Format("Unrecovered Sectors: {0:###,###,###,###,##0} \n", numberOfUnrecoveredSectors));
        }

        /// <summary>
        /// Formats the performer's message with its arguments and writes it to the console.
        /// </summary>
        private void BackupPerformer_UpdateLog(string format, object[] args)
        {
            Console.WriteLine(String.Format(format, args));
        }

        /// <summary>
        /// Shows which partition is being copied, for example "Partition : 2 / 3".
        /// </summary>
        private void BackupPerformer_UpdatePartition(int curretnPartition, int totalPartition)
        {
            Status = "Performing backup (Partition : " + curretnPartition + " / " + totalPartition + ") ";
            RaisePropertyChanged("Status");
        }

        /// <summary>
        /// Failure is reported with the exception's message and the UI is unlocked.
        /// </summary>
        private void BackupPerformer_Failed(Exception ex)
        {
            TellUserBackupFailed("Backup failed. Error: " + ex.Message);
        }

        /// <summary>
        /// A finish with HadError set is left alone, because the failure event has already reported
        /// it; otherwise cancelled and successful runs get different status text.
        /// </summary>
        private void BackupPerformer_Finished()
        {
            if (!_backupPerformer.HadError)
            {
                if (_backupPerformer.HasBeenCanceled)
                {
                    TellUserBackupFailed("Backup was canceled.");
                }
                else
                {
                    TellUserBackupSucceeded("Backup was successful.");
                }
            }
        }

        /// <summary>
        /// Percent is the running sum of blockSectors divided by totalSectors, rounded down: 1500
        /// of 2000 gives 75. A display of 100 is held at 99 while the sum is still below the total.
        /// </summary>
        private void BackupPerformer_Percentaged(ulong totalSectors, ulong blockSectors)
        {
            if (totalSectors == 0 && blockSectors == 0)
            {
                _bytesCopiedSoFar = 0;
            }

            _bytesCopiedSoFar += blockSectors;

            int displayProgress =
                (int)(Math.Floor(_bytesCopiedSoFar == 0 ? 0 : Math.Min(((double)_bytesCopiedSoFar / totalSectors * 100.0), 100)));

            if ((displayProgress == 100) && _bytesCopiedSoFar < totalSectors)
            {
                displayProgress = 99;
            }

            _currentProgress = displayProgress;
            RaisePropertyChanged("CurrentProgressString");
        }
    }
}

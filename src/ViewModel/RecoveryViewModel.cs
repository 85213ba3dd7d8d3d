/*
 * Runs the restore screen. InitialView lists physical disks into TargetDisk and a parallel
 * _targetDiskInfos list, SelectedSourcePath picks an .img file, and StartClone checks the target,
 * the image header and its checksum before handing the work to a RecoveryPerformer. ShrinkCheck
 * fills the source-size fields and the cloneBigToSmall, justCloneOS and isNeededResize flags,
 * which StartClone reads and passes to the performer's constructor. The copy runs on a thread-pool
 * task while a one-second DispatcherTimer shows elapsed time, and the performer's events update
 * progress and status. StartClone must create the stopwatch and timer before RunCloneProcess or
 * the Tell methods use them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DiskAccessLibrary;
using DiskAccessLibrary.Win32;
using System.Linq;
using Microsoft.Win32;
using Duplicator.LogicCore;
using Duplicator.View;
using Duplicator.Models;
using Duplicator.VSS;
using System.IO;
using Duplicator.Helpers;

namespace Duplicator.ViewModel
{
    public class RecoveryViewModel : ViewModelBase
    {
        /// <summary>
        /// Created by StartClone for one run and set to null when that run ends; CancelClone and
        /// RecoveryPerformer_Finished read it.
        /// </summary>
        private RecoveryPerformer _recoveryPerformer;
        private DispatcherTimer _dispatcherTimer;
        private Stopwatch _stopwatch;
        private DateTime _startTime;
        /// <summary>
        /// Sums the blockSectors values passed to RecoveryPerformer_Percentaged, so it is in the
        /// same unit as totalSectors.
        /// </summary>
        private ulong _bytesCopiedSoFar;
        /// <summary>
        /// Per-run flags: ShrinkCheck sets cloneBigToSmall, justCloneOS and isNeededResize, while
        /// EnableUI clears all three.
        /// </summary>
        private bool cloneBigToSmall = false;
        private bool isNeededResize = false;
        private bool isNeedShrink = false;
        private bool justCloneOS = false;
        private bool _isRunning;
        private ImageHeader imageHeader;
        private DiskInfo _targetInfo;
        private Disk targetDisk = null;
        /// <summary>
        /// Placeholder for "no image chosen"; it contains no ":\\", so SelectedSourcePath and
        /// StartClone treat it as no selection.
        /// </summary>
        private const string _pathTip = "Selecting source disk.";
        private string logFileName;
        private string logFilePath;
        /// <summary>
        /// Byte counts that ShrinkCheck reads from the image header; the OS values come from the
        /// volume whose letter is C.
        /// </summary>
        private ulong sourceTotalUsedSpace = 0;
        private ulong sourceOSSpace = 0;
        private ulong sourceOSUsedSpace = 0;
        private ulong sourceOSSpaceShrinked = 0;

        /// <summary>
        /// Set when the image records a shrunk OS size; InitialView and each Start clear it.
        /// </summary>
        private bool shrinkUsed = false;

        private RelayCommand selectedPathCommand;
        /// <summary>
        /// Each command is built on first get and then cached; the false argument is MVVM Light's
        /// keepTargetAlive, so the command refers to its action weakly.
        /// </summary>
        public RelayCommand SelectedPathCommand
        {
            get
            {
                return selectedPathCommand
                    ?? (selectedPathCommand = new RelayCommand(
                    () =>
                    {
                        SelectedSourcePath();
                    },
                    false));
            }
        }

        private RelayCommand targetDiskChangeCommand;
        public RelayCommand TargetDiskChangeCommand
        {
            get
            {
                return targetDiskChangeCommand
                    ?? (targetDiskChangeCommand = new RelayCommand(
                    () =>
                    {
                        TargetDiskChange();
                    },
                    false));
            }
        }

        private RelayCommand refreshCommand;
        public RelayCommand RefreshCommand
        {
            get
            {
                return refreshCommand
                    ?? (refreshCommand = new RelayCommand(
                    () =>
                    {
                        Refresh();
                    },
                    false));
            }
        }

        private RelayCommand startCommand;
        public RelayCommand StartCommand
        {
            get
            {
                return startCommand
                    ?? (startCommand = new RelayCommand(
                    () =>
                    {
                        StartClone();
                    },
                    false));
            }
        }

        private RelayCommand cancelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                return cancelCommand
                    ?? (cancelCommand = new RelayCommand(
                    () =>
                    {
                        CancelClone();
                    },
                    false));
            }
        }

        #region Property
        private ObservableCollection<DiskItem> _targetDisk;
        public ObservableCollection<DiskItem> TargetDisk
        {
            get { return _targetDisk; }
            set
            {
                _targetDisk = value;
                RaisePropertyChanged("TargetDisk");
            }
        }

        private DiskItem _selectedTargetDisk;
        public DiskItem SelectedTargetDisk
        {
            get { return _selectedTargetDisk; }
            set
            {
                _selectedTargetDisk = value;
                RaisePropertyChanged("SelectedTargetDisk");
            }
        }

        /// <summary>
        /// Filled in the same loop and order as TargetDisk, so IndexTargetDisk indexes both lists.
        /// </summary>
        private List<DiskInfo> _targetDiskInfos;

        private int _indexSourceDisk;
        public int IndexSourceDisk
        {
            get { return _indexSourceDisk; }
            set
            {
                _indexSourceDisk = value;
                RaisePropertyChanged("IndexSourceDisk");
            }
        }

        private int _indexTargetDisk;
        public int IndexTargetDisk
        {
            get { return _indexTargetDisk; }
            set
            {
                _indexTargetDisk = value;
                RaisePropertyChanged("IndexTargetDisk");
            }
        }

        private bool _targetDiskEnable;
        public bool TargetDiskEnable
        {
            get { return _targetDiskEnable; }
            set
            {
                _targetDiskEnable = value;
                RaisePropertyChanged("TargetDiskEnable");
            }
        }

        private bool _refreshEnable;
        public bool RefreshEnable
        {
            get { return _refreshEnable; }
            set
            {
                _refreshEnable = value;
                RaisePropertyChanged("RefreshEnable");
            }
        }

        private bool _startEnable;
        public bool StartEnable
        {
            get { return _startEnable; }
            set
            {
                _startEnable = value;
                RaisePropertyChanged("StartEnable");
            }
        }

        private bool _cancelEnable;
        public bool CancelEnable
        {
            get { return _cancelEnable; }
            set
            {
                _cancelEnable = value;
                RaisePropertyChanged("CancelEnable");
            }
        }

        private double _currentProgress;
        public string CurrentProgressString
        {
            // There is no setter: code writes _currentProgress and raises this name itself, and
            // {0:0} prints no decimals, so 42 shows as "42".
            get { return string.Format("{0:0}", _currentProgress); }
        }

        private string _currentTimeString;
        public string CurrentTimeString
        {
            get { return _currentTimeString; }
            set
            {
                _currentTimeString = value;
                RaisePropertyChanged("CurrentTimeString");
            }
        }

        private string _selectedPath;
        public string SelectedPath
        {
            get { return _selectedPath; }
            set
            {
                _selectedPath = value;
                RaisePropertyChanged("SelectedPath");
            }
        }

        private string _status;
        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChanged("Status");
            }
        }

        private string _sourceDetail;
        public string SourceDetail
        {
            get { return _sourceDetail; }
            set
            {
                _sourceDetail = value;
                RaisePropertyChanged("SourceDetail");
            }
        }

        private string _targetDetail;
        public string TargetDetail
        {
            get { return _targetDetail; }
            set
            {
                _targetDetail = value;
                RaisePropertyChanged("TargetDetail");
            }
        }

        private Visibility _startVisibility;
        public Visibility StartVisibility
        {
            get { return _startVisibility; }
            set
            {
                _startVisibility = value;
                RaisePropertyChanged("StartVisibility");
            }
        }

        private Visibility _progresslVisibility;
        public Visibility ProgresslVisibility
        {
            get { return _progresslVisibility; }
            set
            {
                _progresslVisibility = value;
                RaisePropertyChanged("ProgresslVisibility");
            }
        }
        private Visibility bigToSmallVisibility;
        public Visibility BigToSmallVisibility
        {
            get { return bigToSmallVisibility; }
            set
            {
                bigToSmallVisibility = value;
                RaisePropertyChanged("BigToSmallVisibility");
            }
        }
        private string _pathAbbr;
        public string PathAbbr
        {
            get { return _pathAbbr; }
            set
            {
                _pathAbbr = value;
                RaisePropertyChanged("PathAbbr");
            }
        }
        #endregion

        private void Refresh()
        {
            InitialView();
        }

        private void SelectedSourcePath()
        {
            string path = "";

            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Cursor Files|*.img"
            };

            // Canceling the dialog leaves path empty, which selects the placeholder branch below.
            if (dlg.ShowDialog() == true)
                path = dlg.FileName.Trim();

            if (path.Equals(""))
            {
                SelectedPath = _pathTip;
                // The tip has 22 characters, fewer than 40, so it is shown whole.
                PathAbbr = _pathTip.Length > 40 ? " " + _pathTip.Substring(0, 40) + " ..." : _pathTip;
            }
            else
            {
                // A file name containing "_partition" is cut at its last underscore and given
                // ".img", so "D:\\img\\disk_partition1.img" becomes "D:\\img\\disk.img"; folder
                // names are not looked at.
                path = Path.GetFileName(path).Contains("_partition") ? path.Substring(0, path.LastIndexOf("_")) + ".img" : path;
                SelectedPath = path;
                // Only the display text is shortened, to 26 characters plus " ....."; SelectedPath
                // keeps the full path.
                PathAbbr = path.Length > 26 ? " " + path.Substring(0, 26) + " ....." : path;
            }

            // Only a drive-letter path gets here, so its first character names the volume whose
            // free and total sizes fill SourceDetail.
            if (SelectedPath.Contains(":\\"))
            {
                DriveInfo source = new DriveInfo(path.Substring(0, 1));

                if (source != null)
                {
                    string availableSpace = Help.GetSizeString(source.AvailableFreeSpace);
                    string dirveSize = Help.GetSizeString(source.TotalSize);
                    SourceDetail = SelectedPath.Substring(0, 2) + " " + availableSpace + " of " + dirveSize + " free";
                }
            }
        }

        private void TargetDiskChange()
        {
            // A negative index means no item is selected, and nothing is done.
            if (IndexTargetDisk < 0)
                return;

            InitialTargetDiskInfo();
        }

        /// <summary>
        /// Enables UI Controls
        /// </summary>
        private void EnableUI()
        {
            // Resets the screen for a fresh run: the image must be chosen again, progress returns
            // to 0 and the small-target banner hides, but the progress area keeps its visibility.
            SourceDetail = "";
            SelectedPath = _pathTip;
            PathAbbr = _pathTip.Length > 40 ? " " + _pathTip.Substring(0, 40) + " ..." : _pathTip;
            TargetDiskEnable = true;
            RefreshEnable = true;
            StartEnable = true;
            CancelEnable = false;
            cloneBigToSmall = false;
            justCloneOS = false;
            isNeededResize = false;
            _currentProgress = 0;
            BigToSmallVisibility = Visibility.Hidden;
            // _currentProgress has no notifying setter, so the change is raised by hand.
            RaisePropertyChanged("CurrentProgressString");
        }

        /// <summary>
        /// Disables the UI controls
        /// </summary>
        private void DisableUI()
        {
            // While a run is active only Cancel stays usable, and the progress area is shown.
            TargetDiskEnable = false;
            RefreshEnable = false;
            StartEnable = false;
            CancelEnable = true;
            ProgresslVisibility = Visibility.Visible;
        }

        public RecoveryViewModel()
        {
            // Disks are enumerated at construction, so creating this view model already queries
            // the drives.
            InitialView();
        }

        private void InitialView()
        {
            // A new collection is assigned each time, so the binding receives a fresh list instead
            // of a cleared one.
            TargetDisk = new ObservableCollection<DiskItem>();
            CysariaUtils utils = new CysariaUtils();

            _targetDiskInfos = utils.getDiskInfos("Disk");

            foreach (DiskInfo diskInfo in _targetDiskInfos)
            {
                TargetDisk.Add(diskInfo.diskItem);
            }

            int targetDiskIndex = -1;

            if (TargetDisk.Count > 0)
            {
                // The first disk is selected, and targetDiskIndex takes its disk number
                // (diskValue), which PhysicalDisk expects, not its list position.
                SelectedTargetDisk = _targetDiskInfos[0].diskItem;

                targetDiskIndex = SelectedTargetDisk.diskValue;

                // This uses the bound IndexTargetDisk, not position 0, so it assumes that index
                // and SelectedTargetDisk refer to the same entry.
                _targetInfo = _targetDiskInfos[IndexTargetDisk];
                // USB disks get their model name from getModelName by disk number; other disks
                // keep the stored name.
                _targetInfo.ModelName = _targetInfo.BusType.Equals("USB") ? utils.getModelName(_targetInfo.diskItem.diskValue) : _targetInfo.ModelName;
            }

            targetDisk = null;

            // Any failure to open the disk is swallowed and targetDisk stays null;
            // InitialTargetDiskInfo then tries again and tells the user.
            try
            {
                targetDisk = new PhysicalDisk(targetDiskIndex);
            }
            catch (Exception)
            {
            }

            EnableUI();
            // EnableUI leaves ProgresslVisibility alone, so it is hidden here separately.
            ProgresslVisibility = Visibility.Hidden;

            InitialTargetDiskInfo();

            SourceDetail = "";
            shrinkUsed = false;
        }

        /// <summary>
        /// async void: callers cannot await it, and it finishes after the message when opening the
        /// disk fails.
        /// </summary>
        private async void InitialTargetDiskInfo()
        {
            // With no disks the method returns early, and StartEnable keeps the true value
            // EnableUI gave it; StartClone then stops on its own checks.
            if (_targetDiskInfos.Count == 0)
                return;

            _targetInfo = _targetDiskInfos[IndexTargetDisk];

            try
            {
                // The disk is opened by SelectedTargetDisk.diskValue while its info comes from
                // IndexTargetDisk, so both must name the same disk.
                targetDisk = new PhysicalDisk(SelectedTargetDisk.diskValue);
            }
            catch (Exception)
            {
                await Msg.Info("Destination disk not found, please refresh destination list.");

                return;
            }

            _targetInfo.physicalDisk = targetDisk;

            // One line for capacity, then one per mounted volume with total and used size; a size
            // of zero prints as "0" instead of passing through GetSizeString.
            TargetDetail = "Capacity : " + Help.GetSizeString(_targetInfo.physicalDisk.Size) + " \r";

            foreach (MountDevice volumeInfo in _targetDiskInfos[IndexTargetDisk].mountDevice)
            {
                long volumeSize = (long)Help.DriveTotalBytes(volumeInfo.volumeName);
                long volumeUsedSize = (long)Help.DriveUsedBytes(volumeInfo.volumeName);

                TargetDetail += volumeInfo.volumeName + " " + (volumeSize == 0 ? "0" : Help.GetSizeString(volumeSize)) +
                ", Used space : " + (volumeUsedSize == 0 ? "0" : Help.GetSizeString(volumeUsedSize)) + "\r";
            }

            CysariaUtils utils = new CysariaUtils();
            _targetInfo.ModelName = _targetInfo.BusType.Equals("USB") ? utils.getModelName(_targetInfo.diskItem.diskValue) : _targetInfo.ModelName;

            // Start is enabled only when IsCysaria() returns true for the chosen disk.
            StartEnable = _targetInfo.IsCysaria();
        }

        private bool ShrinkCheck()
        {
            // Fills SourceDetail from the image header and records the C volume's sizes, then
            // returns true only when the target is smaller than the source and the C volume alone
            // is larger than the whole target.
            SourceDetail = "";
            cloneBigToSmall = false;
            justCloneOS = false;
            isNeededResize = false;
            sourceTotalUsedSpace = sourceOSSpace = sourceOSUsedSpace = sourceOSSpaceShrinked = 0;

            SourceDetail = "Capacity : " + Help.GetSizeString(imageHeader.diskSize) + " \r";

            for (int i = 0; i < imageHeader.mountDevices.Count; i++)
            {
                // char.Parse needs exactly one character left once ":" is removed, so "C:" works
                // and any longer name throws FormatException.
                char driveName = char.Parse(imageHeader.mountDevices[i].volumeName.Replace(":", ""));
                sourceTotalUsedSpace += imageHeader.mountDevices[i].volumeUsedSize;

                if (driveName == 'C')
                {
                    sourceOSSpace = imageHeader.mountDevices[i].volumeSize;
                    sourceOSUsedSpace = imageHeader.mountDevices[i].volumeUsedSize;
                    sourceOSSpaceShrinked = imageHeader.mountDevices[i].volumeSizeShrinked;

                    SourceDetail += imageHeader.mountDevices[i].volumeName + " " + (sourceOSSpace == 0 ? "0" : Help.GetSizeString((long)sourceOSSpace)) +
                    ", Used space : " + (sourceOSUsedSpace == 0 ? "0" : Help.GetSizeString((long)sourceOSUsedSpace)) + "\r";
                }
                else
                {
                    ulong volumeSize = imageHeader.mountDevices[i].volumeSize;
                    ulong volumeUsedSize = imageHeader.mountDevices[i].volumeUsedSize;

                    SourceDetail += imageHeader.mountDevices[i].volumeName + " " + (volumeSize == 0 ? "0" : Help.GetSizeString((long)volumeSize)) +
                    ", Used space : " + (volumeUsedSize == 0 ? "0" : Help.GetSizeString((long)volumeUsedSize)) + "\r";

                }
            }

            // Both sizes are truncated to whole GiB before comparing, so a 250.9 GiB image and a
            // 250.1 GiB disk both become 250 and the target does not count as smaller.
            long sourceDiskSize = imageHeader.diskSize / 1024 / 1024 / 1024;
            long destinationSize = targetDisk.Size / 1024 / 1024 / 1024;

            if (sourceDiskSize > destinationSize)
            {
                cloneBigToSmall = true;
                justCloneOS = true;

                // Compares bytes, e.g. a 300 GB C volume against a 256 GB disk sets
                // isNeededResize.
                if ((long)sourceOSSpace > _targetInfo.physicalDisk.Size)
                {
                    isNeededResize = true;
                    return true;
                }
            }

            return false;

        }

        private async void StartClone()
        {
            // The checks run in order: a selected target that can be opened, an image path, an
            // image not stored on the target, a target that is not the running system disk, and a
            // passing device check. Any failure shows a message and stops before anything is
            // written.
            if (SelectedTargetDisk == null)
            {
                await Msg.Info("Destination disk not found.");
                return;
            }

            int targetDiskIndex = SelectedTargetDisk.diskValue;

            try
            {
                targetDisk = new PhysicalDisk(targetDiskIndex);
            }
            catch (Exception)
            {
                await Msg.Info("Destination disk not found.");

                return;
            }

            // source check

            if (!SelectedPath.Contains(":\\"))
            {
                await Msg.Info("Please select a source image file.");
                return;
            }

            // Each target volume name is tested for the image's drive letter by substring, so an
            // image on D: is refused when the target holds volume D:.
            foreach (MountDevice volumeInfo in _targetDiskInfos[IndexTargetDisk].mountDevice)
            {
                string driveName = SelectedPath.Substring(0, 1);
                if (volumeInfo.volumeName.Contains(driveName))
                {
                    await Msg.Info("The source path is the same with destination disk, please select another disk to start recovery.");
                    return;
                }
            }

            if (_targetDiskInfos[IndexTargetDisk].IsOnlineSystem)
            {
                await Msg.Info("The destination disk is an On-Line OS System. Please check it.");
                return;
            }

            // target check
            CysariaUtils utils = new CysariaUtils();

            // When CheckDeviceIsValid returns false, the disk is treated as gone.
            if (!utils.CheckDeviceIsValid(targetDiskIndex))
            {
                await Msg.Info("Destination disk not found, please refresh destination list.");
                return;
            }

            _targetInfo.physicalDisk = targetDisk;

            // Reads the header from SelectedPath. A null header, a zero disk size, or an empty
            // partition table (GPT when partitionStyle is 1, MBR when it is 0) rejects the image.
            imageHeader = utils.recoveryPartitionToImage(SelectedPath);

            if (imageHeader == null || imageHeader.diskSize == 0 ||
                ((imageHeader.partitionStyle == 1) && (imageHeader.gptPartition.PartitionCount == 0)) ||
                ((imageHeader.partitionStyle == 0) && (imageHeader.mbrPartition.PartitionCount == 0)))
            {
                await Msg.Info("Source image file is not available, please check it.");
                return;
            }

            // The CRC check is skipped when deviceType equals 1; otherwise a stored CRC of 0 or a
            // failed getChecksum rejects the image.
            if (!imageHeader.deviceType.Equals(1))
            {
                if (imageHeader.imageCrc32 == 0 || !utils.getChecksum(imageHeader, SelectedPath))
                {
                    await Msg.Info("Source image file is not available, please check it.");
                    return;
                }

            }

            // Same trimming as in SelectedSourcePath, so a partition file name resolves to its
            // base image.
            SelectedPath = Path.GetFileName(SelectedPath).Contains("_partition") ? SelectedPath.Substring(0, SelectedPath.LastIndexOf("_")) + ".img" : SelectedPath;

            isNeedShrink = false;
            shrinkUsed = false;

            // ShrinkCheck reads targetDisk and _targetInfo.physicalDisk, which are both set
            // earlier in this method.
            isNeedShrink = ShrinkCheck();

            if (cloneBigToSmall)
            {
                // Declining aborts. Accepting still needs room: 1.3 times the OS used space must
                // fit, so 100 GB used needs at least 130 GB, and an OS volume larger than the disk
                // needs a recorded shrunk size.
                if (await Msg.Question("The destination disk is smaller than the source disk. Do you want to clone OS partition only? "))
                {
                    if (sourceOSUsedSpace * 1.3 > (ulong)_targetInfo.physicalDisk.Size)
                    {
                        await Msg.Info("Destination disk space is not enough, please check it.");
                        return;
                    }

                    if ((long)sourceOSSpace > _targetInfo.physicalDisk.Size && sourceOSSpaceShrinked == 0)
                    {
                        await Msg.Info("Destination disk space is not enough, please check it.");
                        return;
                    }

                    if (sourceOSSpaceShrinked > 0)
                    {
                        shrinkUsed = true;
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                // On a large enough target, a recorded shrunk size is still used.
                if (sourceOSSpaceShrinked > 0)
                {
                    shrinkUsed = true;
                }
            }

            if (cloneBigToSmall)
            {
                BigToSmallVisibility = Visibility.Visible;
            }
            else
            {
                BigToSmallVisibility = Visibility.Hidden;
            }

            if (targetDisk is PhysicalDisk)
            {
                // The last confirmation before the target's data is erased.
                if (!await Msg.Question("The recovery operation will erase all existing data on the selected disk (destination). Are you sure?"))
                {
                    return;
                }
            }

            DisableUI();

            try
            {
                //partition init create partition.
                utils.InitialPartition(targetDiskIndex, "");

                _startTime = DateTime.Now;

                // The performer receives the flags decided above, and its four events are attached
                // before the run starts.
                _recoveryPerformer = new RecoveryPerformer(imageHeader, SelectedPath, _targetInfo, cloneBigToSmall, justCloneOS, isNeededResize, shrinkUsed);
                _recoveryPerformer.RecoveryFailed += new RecoveryPerformer.RecoveryFailedHandler(RecoveryPerformer_Failed);
                _recoveryPerformer.RecoveryFinished += new RecoveryPerformer.FinishedRecoveryItemHandler(RecoveryPerformer_Finished);
                _recoveryPerformer.RecoveriedSectorsOfItem += new RecoveryPerformer.RecoveriedSectorsOfItemHandler(RecoveryPerformer_Percentaged);
                _recoveryPerformer.RecoveryPartitionCount += new RecoveryPerformer.RecoveryPartitionCountHandler(RecoveryPerformer_UpdatePartition);
                // A new stopwatch and timer for each run; RunCloneProcess starts them and the Tell
                // methods stop them.
                _stopwatch = new Stopwatch();
                _dispatcherTimer = new DispatcherTimer();
                _dispatcherTimer.Tick += new EventHandler(RecoveryDispatcherTimerTick);
                _dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);

                await RunCloneProcess();

                // On cancel the UI is reset here; on success this branch does not call EnableUI,
                // and the reset comes from RecoveryPerformer_Finished.
                if (!_recoveryPerformer.HadError)
                {
                    if (_recoveryPerformer.HasBeenCanceled)
                    {
                        EnableUI();
                        _recoveryPerformer = null;

                        await Msg.Info("Recovery has been canceled.");

                        return;
                    }

                    _recoveryPerformer = null;

                    // Msg.Info with false returns a bool, and either result ends the method.
                    if (!await Msg.Info("Disk Recovery has completed !! ", false))
                    {
                        return;
                    }
                }
                else
                {
                    _recoveryPerformer = null;
                    // Status may already hold the error text that RecoveryPerformer_Failed set, and
                    // it is passed back unchanged.
                    TellUserBackupFailed(Status);

                    await Msg.Info("Recovery process failed.");
                }
            }
            catch (Exception e)
            {
                // Exceptions from partition setup, from building the performer or from the run end
                // up here as a message, after the running flag, the timing and the UI are reset.
                _isRunning = false;
                Application.Current.Properties["IsRunning"] = _isRunning;
                _stopwatch?.Stop();
                _dispatcherTimer?.Stop();
                EnableUI();
                await Msg.Info("Error Message : " + e.Message);
            }
        }

        void RecoveryDispatcherTimerTick(object sender, EventArgs e)
        {
            if (_stopwatch.IsRunning)
            {
                TimeSpan ts = _stopwatch.Elapsed;
                // Hours is only the hours component, so 25 hours of elapsed time shows as
                // 01:00:00.
                CurrentTimeString = string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
            }
        }

        private void TellUserBackupFailed(string message)
        {
            // Both Tell methods need the stopwatch and timer that StartClone creates; calling them
            // before that throws NullReferenceException.
            Status = message;
            _stopwatch.Stop();
            _dispatcherTimer.Stop();
            EnableUI();
        }

        private void TellUserBackupSucceeded(string message)
        {
            Status = message;
            _stopwatch.Stop();
            _dispatcherTimer.Stop();
            EnableUI();
        }

        private async Task RunCloneProcess()
        {
            Status = "";
            // The stopwatch and timer start on the UI thread before the work moves to the thread
            // pool.
            _stopwatch.Start();
            _dispatcherTimer.Start();

            // PerformRecovery runs on a pool thread. If it throws, the exception surfaces at
            // StartClone's await, whose catch clears the running flag.
            await Task.Run(() =>
            {
                Status = "Performing recovery ...";
                _isRunning = true;
                // The flag is also shared with other code through Application.Current.Properties
                // under "IsRunning".
                Application.Current.Properties["IsRunning"] = _isRunning;
                _recoveryPerformer.PerformRecovery();
                _isRunning = false;
                Application.Current.Properties["IsRunning"] = _isRunning;
            });
        }

        private async void CancelClone()
        {
            // The performer is null when the run ended while the question was open.
            if (await Msg.Question("Are you sure you want to cancel ? ") && _recoveryPerformer != null)
            {
                // A running performer is canceled and awaited; otherwise its four handlers are
                // detached.
                if (_recoveryPerformer.IsRunning)
                {
                    await _recoveryPerformer.CancelAsync();
                }
                else
                {
                    // Removing with new delegate instances works because delegates compare equal
                    // when their target and method match.
                    _recoveryPerformer.RecoveryFailed -= new RecoveryPerformer.RecoveryFailedHandler(RecoveryPerformer_Failed);
                    _recoveryPerformer.RecoveryFinished -= new RecoveryPerformer.FinishedRecoveryItemHandler(RecoveryPerformer_Finished);
                    _recoveryPerformer.RecoveriedSectorsOfItem -= new RecoveryPerformer.RecoveriedSectorsOfItemHandler(RecoveryPerformer_Percentaged);
                    _recoveryPerformer.RecoveryPartitionCount -= new RecoveryPerformer.RecoveryPartitionCountHandler(RecoveryPerformer_UpdatePartition);
                }
            }
        }

        private void RecoveryPerformer_UpdateStatus(long currentPosition, long numberOfUnrecoveredSectors)
        {
            // Average rate since _startTime, with at least one second so there is no division by
            // zero: 600,000,000 after 60 s gives 10,000,000 per second, printed through
            // GetSizeString.
            int secondsElapsed = (int)(DateTime.Now - _startTime).TotalSeconds;

            secondsElapsed = Math.Max(secondsElapsed, 1);

            long speed = currentPosition / secondsElapsed;

            Console.WriteLine(
                string.Format("Speed: {0}/s \n", Help.GetSizeString(speed)) +
                string.Format("Position: {0:###,###,###,###,##0} \n", currentPosition) +
                string.Format("Unrecovered Sectors: {0:###,###,###,###,##0} \n", numberOfUnrecoveredSectors));
        }

        private void RecoveryPerformer_UpdateLog(string format, object[] args)
        {
            Console.WriteLine(string.Format(format, args));
        }

        private void RecoveryPerformer_UpdatePartition(int curretnPartition, int totalPartition)
        {
            // Shows, for example, "Performing recovery (Partition : 2 / 3) ".
            Status = "Performing recovery (Partition : " + curretnPartition.ToString() + " / " + totalPartition.ToString() + ") ";
            RaisePropertyChanged("Status");
        }

        private void RecoveryPerformer_Failed(Exception ex)
        {
            // Puts the exception message after a fixed prefix, then stops timing and unlocks the
            // UI.
            TellUserBackupFailed("Recovery failed. Error: " + ex.Message);
        }

        private void RecoveryPerformer_Finished()
        {
            // After an error this handler does nothing; a cancel is reported through
            // TellUserBackupFailed and a clean finish through TellUserBackupSucceeded. It reads
            // _recoveryPerformer, so that field must still be set.
            if (!_recoveryPerformer.HadError)
            {
                if (_recoveryPerformer.HasBeenCanceled)
                {
                    TellUserBackupFailed("Recovery was canceled.");
                    return;
                }

                TellUserBackupSucceeded("Recovery was successful.");
            }
        }

        private void RecoveryPerformer_Percentaged(ulong totalSectors, ulong blockSectors)
        {
            // A call with both arguments 0 marks a new run and clears the running total.
            if (totalSectors == 0 && blockSectors == 0)
            {
                _bytesCopiedSoFar = 0;
            }

            _bytesCopiedSoFar += blockSectors;

            // Example: totalSectors 1000 after blocks of 250 and 250 gives 500 / 1000 * 100 = 50.
            // If totalSectors is 0 while blocks arrive, the double division gives infinity and
            // Math.Min caps it at 100.
            int percentage = (int)Math.Floor(_bytesCopiedSoFar == 0 ? 0 : Math.Min((double)_bytesCopiedSoFar / totalSectors * 100, 100));

            if (percentage == 100 && _bytesCopiedSoFar < totalSectors)
                percentage = 99; // Just in case, round-off errors happen.

            _currentProgress = percentage;
            RaisePropertyChanged("CurrentProgressString");
        }
    }
}

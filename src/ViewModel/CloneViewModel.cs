/*
 * Drives the disk-clone screen. InitialView lists source ("System") and target ("Disk") disks
 * through CysariaUtils, fills the source and target detail text, and decides whether the target
 * is smaller, whether the source C: volume must be shrunk, and whether Start may be pressed.
 * StartClone runs a fixed chain of checks and confirmations, optionally shrinks the source,
 * prepares the target with InitialPartition, and hands both DiskInfo records to a ClonePerformer
 * that runs on a worker task. The performer's events feed progress, partition count and the final
 * state back into bound properties, while a one-second DispatcherTimer shows elapsed time from a
 * Stopwatch. The flags cloneBigToSmall, isNeedShrink, justCloneOS and isNeededResize are computed
 * when the target is read and used again when the clone starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Diagnostics;
using DiskAccessLibrary.Win32;
using System.Threading;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using Msg = Duplicator.LogicCore.Msg;
using Help = Duplicator.Helpers.Help;
using Duplicator.Models;
using Duplicator.VSS;
using MessageBox = System.Windows.MessageBox;
using DeviceIOControlLib.Objects.Enums;
using VendorInfo = DiskAccessLibrary.VendorInfo;
using Disk = DiskAccessLibrary.Disk;
using Duplicator.LogicCore;
using System.Windows;

namespace Duplicator.ViewModel
{
    public class CloneViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Set by ShrinkCheck when the source disk has more whole GiB than the target. It shows the
        /// big-to-small notice and makes StartClone ask whether to copy only the OS partition.
        /// </summary>
        bool cloneBigToSmall = false;
        /// <summary>
        /// Set true only on the smaller-target path in StartClone and passed to ClonePerformer;
        /// ShrinkCheck clears it with cloneBigToSmall for each new target.
        /// </summary>
        bool justCloneOS = false;
        /// <summary>
        /// True when the target is smaller and the source C: volume alone is larger than the whole
        /// target, so the source must be shrunk first. After the clone it also decides whether the
        /// source is extended back.
        /// </summary>
        bool isNeedShrink = false;
        /// <summary>
        /// Set when StartClone takes the shrink path; passed to ClonePerformer with the other mode
        /// flags.
        /// </summary>
        bool isNeededResize = false;
        #region 事件
        /// <summary>
        /// 刷新ICommand
        /// </summary>
        public RelayCommand RefreshCommand
        {
            // Each command is created on first read and then cached, so the view always binds to
            // the same RelayCommand instance. The same pattern repeats for every command below.
            get
            {
                if (refreshCommand == null)
                {
                    refreshCommand = new RelayCommand(() => Refresh(), false);
                }
                return refreshCommand;
            }
        }

        public RelayCommand StartCommand
        {
            get
            {
                if (startCommand == null)
                {
                    startCommand = new RelayCommand(() => StartClone(), false);
                }
                return startCommand;
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand(() => CancelClone(), false);
                }
                return cancelCommand;
            }
        }

        public RelayCommand SourceDiskChangeCommand
        {
            get
            {
                if (sourceDiskChangeCommand == null)
                {
                    sourceDiskChangeCommand = new RelayCommand(() => SourceDiskChange(), false);
                }
                return sourceDiskChangeCommand;
            }
        }

        public RelayCommand TargetDiskChangeCommand
        {
            get
            {
                if (targetDiskChangeCommand == null)
                {
                    targetDiskChangeCommand = new RelayCommand(() => TargetDiskChange(), false);
                }
                return targetDiskChangeCommand;
            }
        }

        public RelayCommand ShrinkCheckedCommand
        {
            get
            {
                if (shrinkCheckedCommand == null)
                {
                    shrinkCheckedCommand = new RelayCommand(() => ShrinkChecked(), false);
                }
                return shrinkCheckedCommand;
            }
        }
        public RelayCommand ShrinkUncheckedCommand
        {
            get
            {
                if (shrinkUncheckedCommand == null)
                {
                    shrinkUncheckedCommand = new RelayCommand(() => ShrinkUnChecked(), false);
                }
                return shrinkUncheckedCommand;
            }
        }

        #endregion


        #region 属性
        /// <summary>
        /// Mirrored into Application.Current.Properties["IsRunning"] by RunCloneProcess, so that
        /// application-wide flag shows whether a clone is in progress.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// DiskInfo of the selected source. InitialSourceDiskInfo fills its mountDevice sizes, and
        /// its layout is reread after a shrink.
        /// </summary>
        private DiskInfo _sourceInfo;

        /// <summary>
        /// DiskInfo of the selected target. InitialTargetDiskInfo replaces its physicalDisk with a
        /// freshly opened PhysicalDisk.
        /// </summary>
        private DiskInfo _targetInfo;

        /// <summary>
        /// Opened in InitialView and left null if opening fails; in that case ShrinkCheck reports
        /// that no shrink is needed.
        /// </summary>
        private Disk sourceDisk = null;

        /// <summary>
        /// Reopened by InitialTargetDiskInfo and again by StartClone, so the size and sector size
        /// checked are current.
        /// </summary>
        private Disk targetDisk = null;

        private RelayCommand refreshCommand;

        private RelayCommand startCommand;

        private RelayCommand cancelCommand;

        private RelayCommand sourceDiskChangeCommand;

        private RelayCommand targetDiskChangeCommand;

        private RelayCommand shrinkCheckedCommand;
        private RelayCommand shrinkUncheckedCommand;

        /// <summary>
        /// Created for each clone run in StartClone and set to null once the outcome has been
        /// shown.
        /// </summary>
        private ClonePerformer _clonePerformer;
        private DispatcherTimer _dispatcherTimer;
        private Stopwatch _stopwatch;
        private DateTime _startTime;
        /// <summary>
        /// Holds the running sum of the blockSectors counts reported by the performer. Reset by
        /// DisableUI and by a (0, 0) report.
        /// </summary>
        private ulong _bytesCopiedSoFar;
        private ulong sourceTotalUsedSpace = 0;
        /// <summary>
        /// Total bytes of the source C: volume, recorded by InitialSourceDiskInfo. ShrinkCheck
        /// compares it with the target size, and StartClone uses it to work out the shrink amount.
        /// </summary>
        private ulong sourceOSSpace = 0;
        /// <summary>
        /// Used bytes of the source C: volume. StartClone uses it for the 1.3x space check and the
        /// shrink amount.
        /// </summary>
        private ulong sourceOSUsedSpace = 0;
        /// <summary>
        /// Set by InitialSourceDiskInfo when a partition entry marks the source as dynamic;
        /// StartClone refuses to run while it is true.
        /// </summary>
        private bool isDynamicDisk = false;
    #endregion

    #region 属性 for WPF

    /// <summary>
    /// Win 磁盘清单
    /// </summary>
    private ObservableCollection<DiskItem> _sourceDisk;
    public ObservableCollection<DiskItem> SourceDisk
    {
        get { return _sourceDisk; }
        set
        {
            this._sourceDisk = value;
            RaisePropertyChanged("SourceDisk");
        }
    }


    private ObservableCollection<DiskItem> _targetDisk;
    public ObservableCollection<DiskItem> TargetDisk
    {
        get { return _targetDisk; }
        set
        {
            this._targetDisk = value;
            RaisePropertyChanged("TargetDisk");
        }
    }

    private DiskItem _selectedSourceDisk;
    public DiskItem SelectedSourceDisk
    {
        get { return _selectedSourceDisk; }
        set
        {
            this._selectedSourceDisk = value;
            RaisePropertyChanged("SelectedSourceDisk");
        }
    }

    private DiskItem _selectedTargetDisk;
    public DiskItem SelectedTargetDisk
    {
        get { return _selectedTargetDisk; }
        set
        {
            this._selectedTargetDisk = value;
            RaisePropertyChanged("SelectedTargetDisk");
        }
    }
    /// <summary>
    /// These lists run parallel to SourceDisk and TargetDisk: entry i of each list supplies item i
    /// of the bound collection, so IndexSourceDisk and IndexTargetDisk index both.
    /// </summary>
    private List<DiskInfo> _sourceDiskInfos;
    private List<DiskInfo> _targetDiskInfos;

    /// <summary>
    /// Indeex of the source disk
    /// </summary>
    private int _indexSourceDisk;
    public int IndexSourceDisk
    {
        get { return _indexSourceDisk; }
        set
        {
            this._indexSourceDisk = value;
            RaisePropertyChanged("IndexSourceDisk");
        }
    }

    /// <summary>
    /// Indeex of the target disk
    /// </summary>
    private int _indexTargetDisk;
    public int IndexTargetDisk
    {
        get { return _indexTargetDisk; }
        set
        {
            this._indexTargetDisk = value;
            RaisePropertyChanged("IndexTargetDisk");
        }
    }

    /// <summary>
    /// Enable of Source Disk
    /// </summary>
    private bool _sourceDiskEnable;
    public bool SourceDiskEnable
    {
        get { return _sourceDiskEnable; }
        set
        {
            this._sourceDiskEnable = value;
            RaisePropertyChanged("SourceDiskEnable");
        }
    }

    /// <summary>
    /// Enable of Target Disk
    /// </summary>
    private bool _targetDiskEnable;
    public bool TargetDiskEnable
    {
        get { return _targetDiskEnable; }
        set
        {
            this._targetDiskEnable = value;
            RaisePropertyChanged("TargetDiskEnable");
        }
    }
    /// <summary>
    /// Enable of Refresh Button
    /// </summary>
    private bool _refreshEnable;
    public bool RefreshEnable
    {
        get { return _refreshEnable; }
        set
        {
            this._refreshEnable = value;
            RaisePropertyChanged("RefreshEnable");
        }
    }
    /// <summary>
    /// Enable of Start Button
    /// </summary>
    private bool _startEnable;
    public bool StartEnable
    {
        get { return _startEnable; }
        set
        {
            this._startEnable = value;
            RaisePropertyChanged("StartEnable");
        }
    }
    /// <summary>
    /// Enable of Cancel Button
    /// </summary>
    private bool _cancelEnable;
    public bool CancelEnable
    {
        get { return _cancelEnable; }
        set
        {
            this._cancelEnable = value;
            RaisePropertyChanged("CancelEnable");
        }
    }


    /// <summary>
    /// Whole-number percentage written by ClonePerformer_Percentaged and reset by EnableUI.
    /// CurrentProgressString has no setter, so every writer raises its change by hand.
    /// </summary>
    private double _currentProgress;
    public string CurrentProgressString
    {
        // "{0:0}" formats with no decimals, so 42.0 is shown as "42".
        get { return string.Format("{0:0}", _currentProgress); }

    }

    /// <summary>
    ///  測試執行時間
    /// </summary>
    private string _currentTimeString;
    public string CurrentTimeString
    {
        get
        {
            return _currentTimeString;
        }
        set
        {
            this._currentTimeString = value;
            RaisePropertyChanged("CurrentTimeString");
        }
    }

    private string _status;
    public string Status
    {
        get { return _status; }
        set
        {
            this._status = value;
            RaisePropertyChanged("Status");
        }
    }


    private string _sourceDetail;
    public string SourceDetail
    {
        get { return _sourceDetail; }
        set
        {
            this._sourceDetail = value;
            RaisePropertyChanged("SourceDetail");
        }
    }

    private string _targetDetail;
    public string TargetDetail
    {
        get { return _targetDetail; }
        set
        {
            this._targetDetail = value;
            RaisePropertyChanged("TargetDetail");
        }
    }

    /// <summary>
    /// ProgresslVisibility
    /// </summary>
    private Visibility progresslVisibility = new Visibility();
    /// <summary>
    /// The backing field starts as new Visibility(), the enum value 0, which is Visibility.Visible.
    /// InitialView hides the bar, and DisableUI shows it again when a clone starts.
    /// </summary>
    public Visibility ProgresslVisibility
    {
        get { return progresslVisibility; }
        set
        {
            progresslVisibility = value;
            RaisePropertyChanged("ProgresslVisibility");
        }
    }

    /// <summary>
    /// StarVisibility
    /// </summary>
    private Visibility _startVisibility = new Visibility();
    /// <summary>
    /// Its backing field also defaults to Visibility.Visible, and EnableUI keeps it that way.
    /// </summary>
    public Visibility StartVisibility
    {
        get { return _startVisibility; }
        set
        {
            _startVisibility = value;
            RaisePropertyChanged("StartVisibility");
        }
    }

    /// <summary>
    /// ShrinklVisibility
    /// </summary>
    private Visibility shrinklVisibility;
    /// <summary>
    /// Shown by InitialTargetDiskInfo only when isNeedShrink is true; in that state Start stays off
    /// until the shrink box is ticked.
    /// </summary>
    public Visibility ShrinklVisibility
    {
        get { return shrinklVisibility; }
        set
        {
            shrinklVisibility = value;
            RaisePropertyChanged("ShrinklVisibility");
        }

    }

    /// <summary>
    /// BigToSmallVisibility
    /// </summary>
    private Visibility bigToSmallVisibility;
    /// <summary>
    /// Shown whenever ShrinkCheck found the target to be the smaller disk.
    /// </summary>
    public Visibility BigToSmallVisibility
    {
        get { return bigToSmallVisibility; }
        set
        {
            bigToSmallVisibility = value;
            RaisePropertyChanged("BigToSmallVisibility");
        }
    }

    public bool ShrinklChecked
    {
        get { return _shrinklChecked; }
        set
        {
            this._shrinklChecked = value;
            RaisePropertyChanged("ShrinklChecked");
        }
    }
    public bool ShrinklEnable
    {
        get { return _shrinklEnable; }
        set
        {
            this._shrinklEnable = value;
            RaisePropertyChanged("ShrinklEnable");
        }
    }
    private bool _shrinklChecked;
    private bool _shrinklEnable;
    #endregion
    /// <summary>
    /// Ticking the shrink box enables Start only when the target passes _targetInfo.IsCysaria().
    /// Unticking it always disables Start, so a clone that needs a shrink cannot begin without the
    /// box ticked.
    /// </summary>
    private void ShrinkChecked()
    {
        StartEnable = ((_targetInfo.IsCysaria()) == true) ? true : false;
    }
    private void ShrinkUnChecked()
    {
        StartEnable = false;
    }

    /// <summary>
    /// Rebuilds both lists from scratch, which discards the current selections.
    /// </summary>
    private void Refresh()
    {
        InitialView();
    }
    //UI 介面元件設定
    private void EnableUI()
    {
        // Returns the screen to the idle state and enables Start unconditionally. InitialView runs
        // the target checks after this call, so those checks override the defaults set here.
        SourceDiskEnable = true;
        TargetDiskEnable = true;
        RefreshEnable = true;
        StartEnable = true;
        StartVisibility = Visibility.Visible;
        CancelEnable = false;
        _currentProgress = 0;
        ShrinklVisibility = Visibility.Hidden;
        BigToSmallVisibility = Visibility.Hidden;
        ShrinklEnable = true;
        RaisePropertyChanged("CurrentProgressString");
    }
    //UI 介面元件設定
    private void DisableUI()
    {
        // Locks the selections and Start while a clone runs, leaving Cancel as the only active
        // button. It also zeroes the sector sum used for the percentage.
        SourceDiskEnable = false;
        TargetDiskEnable = false;
        RefreshEnable = false;
        StartEnable = false;
        ShrinklEnable = false;
        CancelEnable = true;
        ProgresslVisibility = Visibility.Visible;
        _bytesCopiedSoFar = 0;
    }
    //Source 磁碟改變時，取得磁碟資訊
    private void SourceDiskChange()
    {
        int selectIndex = IndexSourceDisk;
    }
    //target 磁碟改變時，取得磁碟資訊
    private void TargetDiskChange()
    {
        // WPF reports index -1 when the combo box has no selection, and such a change is ignored.
        if (IndexTargetDisk < 0)
            return;
        InitialTargetDiskInfo();
    }
    public CloneViewModel()
    {
        // Loads the disk lists at construction, so the bindings have data as soon as the view
        // appears.
        InitialView();
    }

    //初始化畫面
    private void InitialView()
    {
        // Both collections are rebuilt and the first entry of each list is preselected, then both
        // disks are opened and the details filled. Source details must be filled before target
        // details, because ShrinkCheck reads sourceOSSpace, which InitialSourceDiskInfo sets.
        SourceDisk = new ObservableCollection<DiskItem>();
        TargetDisk = new ObservableCollection<DiskItem>();

        CysariaUtils utils = new CysariaUtils();
        _sourceDiskInfos = utils.getDiskInfos("System");
        _targetDiskInfos = utils.getDiskInfos("Disk");
        foreach (DiskInfo info in _sourceDiskInfos)
        {
            SourceDisk.Add(info.diskItem);
        }
        foreach (DiskInfo info in _targetDiskInfos)
        {
            TargetDisk.Add(info.diskItem);
        }
        // The index stays -1 when a list is empty. Any exception from opening a disk is swallowed
        // and leaves that disk null.
        int sourceDiskIndex = -1;
        int targetDiskIndex = -1;
        if (SourceDisk.Count > 0)
        {
            SelectedSourceDisk = _sourceDiskInfos[0].diskItem;
            sourceDiskIndex = SelectedSourceDisk.diskValue;
            _sourceInfo = _sourceDiskInfos[IndexSourceDisk];
        }
        if (TargetDisk.Count > 0)
        {
            SelectedTargetDisk = _targetDiskInfos[0].diskItem;
            targetDiskIndex = SelectedTargetDisk.diskValue;
            _targetInfo = _targetDiskInfos[IndexTargetDisk];
        }
        sourceDisk = null;
        targetDisk = null;
        try
        {
            sourceDisk = new PhysicalDisk(sourceDiskIndex);
        }
        catch (Exception)
        {

        }
        try
        {
            targetDisk = new PhysicalDisk(targetDiskIndex);
        }
        catch (Exception)
        {

        }
        // EnableUI runs first so the target checks below can override its StartEnable and
        // visibility defaults.
        EnableUI();
        ProgresslVisibility = Visibility.Hidden;
        InitialSourceDiskInfo();
        InitialTargetDiskInfo();

    }

    //初始化 Source 
    private void InitialSourceDiskInfo()
    {
        // Returns silently when no source disk was found.
        if (_sourceInfo == null)
            return;
        char sourceDiskLabel = 'C';
        // SourceDetail is built from lines joined with "\r": the capacity first, then one line per
        // mounted volume with its total and used size.
        SourceDetail = "Capacity : " + Help.GetSizeString(_sourceInfo.physicalDisk.Size) + " \r";
        foreach (MountDevice mount in _sourceInfo.mountDevice)
        {
            //實體容量
            sourceDiskLabel = char.Parse(mount.volumeName.Replace(":", ""));
            // The volume name must reduce to a single character once ':' is removed, or char.Parse
            // above throws. The sizes are then read live from the drive.
            mount.volumeSize = Help.DriveTotalBytes(mount.volumeName);
            mount.volumeUsedSize = Help.DriveUsedBytes(mount.volumeName);
            // Half the free space, in MiB. For a 100 GiB volume with 40 GiB used, (60 GiB × 0.5) /
            // 1024 / 1024 gives 30720.
            mount.shrinkSize = (ulong)((mount.volumeSize - mount.volumeUsedSize) * 0.5) / 1024 / 1024;
            SourceDetail += mount.volumeName + " " + (mount.volumeSize == 0 ? "0" : Help.GetSizeString((long)mount.volumeSize)) +
            ", Used space : " + (mount.volumeUsedSize == 0 ? "0" : Help.GetSizeString((long)mount.volumeUsedSize)) + "\r";
            // Only the C: volume counts as the OS volume. If no mounted volume is C:, the fields
            // keep their earlier values.
            if (sourceDiskLabel == 'C')
            {
                sourceOSSpace = mount.volumeSize;
                sourceOSUsedSpace = mount.volumeUsedSize;
            }

        }

        // Reset before the scan so that a dynamic result from an earlier source does not carry
        // over.
        isDynamicDisk = false;
        //動態磁碟不允許複制
        if (_sourceInfo.diskLayout.PartitionStyle == PartitionStyle.MBR)
        {
            for (int i = 0; i < _sourceInfo.diskLayout.PartitionEntry.Length; i++)
            {
                // An MBR partition type of 0x42, or a GPT partition type equal to
                // PARTITION_LDM_GUID, marks the source as dynamic. The first match ends the scan.
                if (_sourceInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == 0x42)
                {
                    isDynamicDisk = true;
                    return;
                }
            }
        }
        else
        {
            for (int i = 0; i < _sourceInfo.diskLayout.PartitionEntry.Length; i++)
            {
                if (_sourceInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_LDM_GUID)
                {
                    isDynamicDisk = true;
                    return;
                }
            }
        }
    }

    /// 初始化 In target  
    private async void InitialTargetDiskInfo()
    {
        // Returns when no target disks exist. Otherwise it reopens the selected disk, rebuilds
        // TargetDetail and recomputes the shrink and Start state.
        if (_targetDiskInfos.Count == 0)
            return;
        _targetInfo = _targetDiskInfos[IndexTargetDisk];
        try
        {
            // The disk is reopened by the selected item's disk number. If that fails, the user is
            // told to refresh and nothing else is updated.
            targetDisk = new PhysicalDisk(SelectedTargetDisk.diskValue);
        }
        catch (Exception)
        {
            await Msg.Info("Destination disk not found, please refresh destination list.",false);
            return;
        }
        _targetInfo.physicalDisk = targetDisk;
        TargetDetail = "Capacity : " + Help.GetSizeString(_targetInfo.physicalDisk.Size) + " \r";
        foreach (MountDevice mount in _targetDiskInfos[IndexTargetDisk].mountDevice)
        {
            //實體容量
            long volSize = (long)Help.DriveTotalBytes(mount.volumeName);
            long volUsedSize = (long)Help.DriveUsedBytes(mount.volumeName);
            TargetDetail += mount.volumeName + " " + (volSize == 0 ? "0" : Help.GetSizeString(volSize)) +
            ", Used space : " + (volUsedSize == 0 ? "0" : Help.GetSizeString(volUsedSize)) + "\r";

        }
        // For USB targets the model name is read again through CysariaUtils; other bus types keep
        // the stored name.
        CysariaUtils utils = new CysariaUtils();
        //is update
        _targetInfo.ModelName = _targetInfo.BusType.Equals("USB") ? utils.getModelName(_targetInfo.diskItem.diskValue): _targetInfo.ModelName;
        isNeedShrink = false;
        // ShrinkCheck also sets cloneBigToSmall, which the visibility choice below depends on, so
        // it must run first.
        isNeedShrink = ShrinkCheck();
        ShrinklVisibility = isNeedShrink ? Visibility.Visible : Visibility.Hidden;
        ShrinklChecked = false;
        // Start stays disabled while a shrink is needed (until the shrink box is ticked) or while
        // _targetInfo.IsCysaria() is false.
        StartEnable = ((isNeedShrink || (_targetInfo.IsCysaria() == false)) ? false : true);
        if (cloneBigToSmall == true)
        {
            BigToSmallVisibility = Visibility.Visible;
        }
        else
        {
            BigToSmallVisibility = Visibility.Hidden;
        }
        return;
    }
    //檢查磁碟是否需要裁減系統磁碟
    private bool ShrinkCheck()
    {
        // Returns false without touching cloneBigToSmall or justCloneOS, so the earlier values remain.
        if (sourceDisk == null)
            return false;
        cloneBigToSmall = false;
        justCloneOS = false;
        // Sizes are compared in whole GiB after integer division, so disks that differ by less
        // than a GiB count as equal: 500.9 GiB and 500.2 GiB both become 500.
        long sourceDiskSize = sourceDisk.Size / 1024 / 1024 / 1024;
        long targetDiskSize = targetDisk.Size / 1024 / 1024 / 1024;
        if (sourceDiskSize > targetDiskSize)
        {
            cloneBigToSmall = true;
            // A shrink is needed only when the C: volume's total bytes exceed the whole target,
            // for example a 400 GiB C: volume cloned to a 256 GiB target.
            if ((long)sourceOSSpace > _targetInfo.physicalDisk.Size)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Copy Clone process BackgroundThread
    /// </summary>
    private async void StartClone()
    {

        //source check
        if (SelectedSourceDisk == null || sourceDisk == null)
            return;
        //target check
        if (SelectedTargetDisk == null)
        {
            await Msg.Info("Destination disk not found.", false);
            return;
        }
        int sourceDiskIndex = SelectedSourceDisk.diskValue;
        int targetDiskIndex = SelectedTargetDisk.diskValue;
        //重取目的硬碟
        try
        {
            // The target is reopened here so the size and sector checks below use the disk as it
            // is now, not as it was when selected.
            targetDisk = new PhysicalDisk(targetDiskIndex);
        }
        catch (Exception)
        {
            await Msg.Info("Destination disk not found, please refresh destination list.", false);
            return;
        }

        //check if same dirk
        CysariaUtils utils = new CysariaUtils();
        // Physical disk numbers are compared, so the same disk selected in both lists is caught.
        if (sourceDiskIndex == targetDiskIndex)
        {
            await Msg.Info("The source disk is the same with destination disk. Please check it.", false);
            return;
        }
        // The source must be the running system and the target must not be; both flags are read
        // from the DiskInfo lists by the bound indexes.
        if (_sourceDiskInfos[IndexSourceDisk].IsOnlineSystem == false)
        {
            await Msg.Info("The source disk is not an On-Line OS System. Please check it.", false);
            return;
        }
        if (_targetDiskInfos[IndexTargetDisk].IsOnlineSystem == true)
        {
            await Msg.Info("The destination disk is an On-Line OS System. Please check it.", false);
            return;
        }

        //check disk sector 
        if (sourceDisk.BytesPerSector != targetDisk.BytesPerSector)
        {
            // Both disks must use the same BytesPerSector, otherwise the clone stops here.
            await Msg.Info("The destination disk has different sector size than the source disk.", false);
            return;
        }
        //is dynamic disk
        if (isDynamicDisk == true)
        {
            await Msg.Info("Dynamic Disk Clone is not supported. Please check it.", false);
            return;
        }

        // Amount to remove from the source C: volume, in MiB, when shrinking; it stays 0
        // otherwise.
        long sourceResizeTmp = 0;
        //shrink source disk
        if (cloneBigToSmall == true)
        {
            // A smaller target always takes the OS-only path, and declining the question cancels
            // the clone.
            justCloneOS = true;
            isNeededResize = false;
            //ask  simple clone or advanced
            bool isSimple = await Msg.Question("The destination disk is smaller than the source disk. Do you want to clone OS partition only? ", false);
            if (isSimple)
            {
                // Requires 30% headroom over the used space of C:. With 100 GiB used, the target
                // must hold at least 130 GiB.
                if (sourceOSUsedSpace * 1.3 > _targetInfo.physicalDisk.Size)
                {
                    await Msg.Info("Destination disk space is not enough, please check it.", false);
                    return;
                }
                if (isNeedShrink == true)
                {
                    // Reaching this point means C: is larger than the target while its used space
                    // ×1.3 fits, so the shrink amount below is positive. A 400 GiB C: with 100 GiB
                    // used gives (400 − 130) GiB, or 276480 MiB, to remove.
                    isNeededResize = true;
                    isSimple = await Msg.Question("Shrink Source Disk is checked, click OK to shrink source disk and start to clone.", false);
                    if (isSimple)
                    {
                        //shrink source diskll

                        sourceResizeTmp = (long)(sourceOSSpace - Math.Ceiling(sourceOSUsedSpace * 1.3)) / 1024 / 1024;

                        //shrink source disk size
                        utils.shrinkDiskSize(_sourceInfo.diskItem.diskValue, sourceResizeTmp);
                        //check again
                        ulong shrunkOSSpace = Help.DriveTotalBytes("C:");
                        // C: is measured again after the shrink. If it still exceeds the target,
                        // the shrink is undone with extendSourceDiskSize and the clone stops.
                        if (shrunkOSSpace > (ulong)_targetInfo.physicalDisk.Size)
                        {
                            //extend source disk size
                            utils.extendSourceDiskSize(_sourceInfo.diskItem.diskValue);
                            await Msg.Info("Destination disk space is not enough, please check it.", false);
                            return;
                        }
                        //get source disk info again
                        _sourceInfo.diskLayout = utils.getDiskPartition(_sourceInfo.diskItem.diskValue);
                        // The layout is reread so the performer sees the new partition sizes, and
                        // the shrunk size is stored on the first mounted volume.
                        _sourceInfo.mountDevice[0].volumeSizeShrinked = shrunkOSSpace;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                return;
            }
        }

        //is second time to confirm to clone
        if (targetDisk is PhysicalDisk)
        {
            // The online-status call runs before the erase prompt, so the target is already online
            // when the user confirms.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Vista and newer, set target disk to online status
                ((PhysicalDisk)targetDisk).SetOnlineStatus(true, false);
            }
            // Declining here always calls extendSourceDiskSize, whether or not a shrink was done
            // above.
            if (await Msg.Question("The copy operation will erase all existing data on the selected disk (destination). Are you sure?", false))
            {
                //start to clone
            }
            else
            {
                //extend source disk size
                utils.extendSourceDiskSize(_sourceInfo.diskItem.diskValue);
                return;
            }
        }
        // From here the UI stays locked. It is unlocked again by the performer's finish or failure
        // events, or directly when a cancel is detected below.
        DisableUI();

        try
        {
            // The target is prepared only after the erase confirmation, so nothing on it is
            // touched before the user agrees.
            utils.InitialPartition(targetDiskIndex, "");
            _startTime = DateTime.Now;
            _clonePerformer = new ClonePerformer(_sourceInfo, _targetInfo,cloneBigToSmall,justCloneOS, isNeededResize,targetDisk.Size);
            // The events are wired before the run starts. Finished sets the success or cancel
            // status, and Failed sets the error status.
            _clonePerformer.CloneFailed += new ClonePerformer.CloneFailedHandler(ClonePerformer_Failed);
            _clonePerformer.CloneFinished += new ClonePerformer.FinishedCloneItemHandler(ClonePerformer_Finished);
            _clonePerformer.ClonedSectorsOfItem += new ClonePerformer.ClonedSectorsOfItemHandler(ClonePerformer_Percentaged);
            _clonePerformer.ClonePartitionCount += new ClonePerformer.ClonePartitionCountHandler(ClonePerformer_UpdatePartition);

            _stopwatch = new Stopwatch();
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += new EventHandler(CloneLengthDispatcherTimerTick);
            // One-second ticks refresh the elapsed-time text. RunCloneProcess starts the timer and
            // stopwatch; TellUserBackupFailed or TellUserBackupSucceeded stops them.
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
            //start thread
            await RunCloneProcess();
            //Restore source disk size 
            if(isNeedShrink)
            {
                // When isNeedShrink is set, the source is extended back once the copy has ended,
                // whatever the result.
                utils.extendSourceDiskSize(_sourceInfo.diskItem.diskValue);
                Thread.Sleep(300);
            }
            // Checked after the worker returns. A cancel re-enables the UI here, a success offers
            // an immediate shutdown with "shutdown /s /t 0", and a failure shows the current
            // Status again as the failure message.
            if (!_clonePerformer.HadError)
            {
                if (_clonePerformer.HasBeenCanceled)
                {
                    EnableUI();
                    _clonePerformer = null;
                    await Msg.Info("Clone has been canceled.", false);
                }
                else
                {
                    _clonePerformer = null;
                    bool isCloseWindow = await Msg.Question("Disk Clone has completed. Please close any open applications and click SHUT DOWN to shut down your PC. Please change disk before power on! ", false);
                    if(isCloseWindow)
                        Process.Start("shutdown", "/s /t 0"); 
                }
            }
            else
            {
                _clonePerformer = null;
                TellUserBackupFailed(Status);
                await Msg.Info("Clone process failed.", false);
            }

        }
        catch (Exception ex)
        {
            // Any exception, including one from InitialPartition or the performer setup, is shown
            // to the user as a message, after the running flag, the timing and the UI are reset
            // and a shrunk source is extended back.
            _isRunning = false;
            Application.Current.Properties["IsRunning"] = _isRunning;
            _stopwatch?.Stop();
            _dispatcherTimer?.Stop();
            EnableUI();
            if (isNeedShrink)
                utils.extendSourceDiskSize(_sourceInfo.diskItem.diskValue);
            await Msg.Info("Error Message : " + ex.Message, false);
        }
    }
    //clone timer process
    private void CloneLengthDispatcherTimerTick(object sender, EventArgs e)
    {
        // Runs on the UI thread each second and updates the text only while the stopwatch runs;
        // for example, 3725 seconds shows as "01:02:05".
        if (_stopwatch.IsRunning)
        {
            TimeSpan lastSpan = _stopwatch.Elapsed;
            CurrentTimeString = string.Format("{0:00}:{1:00}:{2:00}",
                lastSpan.Hours, lastSpan.Minutes, lastSpan.Seconds);
        }
    }

    private void TellUserBackupFailed(string message)
    {
        // Sets Status, stops the stopwatch and timer, and returns the UI to the idle state.
        Status = message;
        _stopwatch.Stop();
        _dispatcherTimer.Stop();
        EnableUI();
    }

    private void TellUserBackupSucceeded(string message)
    {
        // Takes the same steps as TellUserBackupFailed, for a successful finish.
        Status = message;
        _stopwatch.Stop();
        _dispatcherTimer.Stop();
        EnableUI();
    }
    //clone thread
    private async Task RunCloneProcess()
    {
        // Clears Status and starts timing on the UI thread, then runs PerformClone on a
        // thread-pool task so the window stays responsive. The await completes when PerformClone
        // returns.
        Status = "";

        _stopwatch.Start();
        _dispatcherTimer.Start();

        await Task.Run(() =>
        {
            // Status is set from the worker thread, and the "IsRunning" application property is
            // set before PerformClone and cleared after it.
            Status = "Performing clone...";

            _isRunning = true;
            Application.Current.Properties["IsRunning"] = _isRunning;

            _clonePerformer.PerformClone();

            _isRunning = false;
            Application.Current.Properties["IsRunning"] = _isRunning;

            return;
        });
    }
    //cancel clone button
    private async void CancelClone()
    {
        // After confirmation, a running performer is cancelled asynchronously; otherwise its four
        // handlers are detached. Each removal matches the handler added earlier because delegates
        // with the same target and method are equal.
        bool isCancel = await Msg.Question("Are you sure you want to cancel ? ", false);
        // The performer is null when the clone ended while the question was open.
        if (isCancel && _clonePerformer != null)
        {
            if (_clonePerformer.IsRunning)
                await _clonePerformer.CancelAsync();
            else
            {
                _clonePerformer.CloneFailed -= new ClonePerformer.CloneFailedHandler(ClonePerformer_Failed);
                _clonePerformer.CloneFinished -= new ClonePerformer.FinishedCloneItemHandler(ClonePerformer_Finished);
                _clonePerformer.ClonedSectorsOfItem -= new ClonePerformer.ClonedSectorsOfItemHandler(ClonePerformer_Percentaged);
                _clonePerformer.ClonePartitionCount -= new ClonePerformer.ClonePartitionCountHandler(ClonePerformer_UpdatePartition);
            }
        }

    }
    //報告clone processing position
    private void ClonePerformer_UpdateStatus(long currentPosition, long numberOfUnrecoveredSectors)
    {
        // Average speed since _startTime, with the elapsed seconds held to at least 1 so the
        // division never uses zero. For example, 600 MB after 60 s gives 10 MB per second.
        int seconds = (int)(DateTime.Now - _startTime).TotalSeconds;
        seconds = Math.Max(seconds, 1);
        long speed = currentPosition / seconds;
        Console.WriteLine(string.Format("Speed: {0}/s \n", Help.GetSizeString(speed))
        + string.Format("Position: {0:###,###,###,###,##0} \n", currentPosition)
        + string.Format("Unrecovered Sectors: {0:###,###,###,###,##0} \n", numberOfUnrecoveredSectors));
    }
    //報告clone processing log
    private void ClonePerformer_UpdateLog(string format, object[] args)
    {
        // Formats the performer's log text with its arguments and writes it to the console.
        Console.WriteLine(string.Format(format, args));
    }

    private void ClonePerformer_Failed(Exception ex)
    {
        // Status carries the exception message to the user.
        TellUserBackupFailed("Clone failed. Error: " + ex.Message);
    }

    //clone finish
    private void ClonePerformer_Finished()
    {
        // Handles only finishes without an error. An error is reported through Failed and through
        // StartClone's own check.
        if (!_clonePerformer.HadError)
        {
            if (_clonePerformer.HasBeenCanceled)
            {
                TellUserBackupFailed("Clone was canceled.");
            }
            else
            {
                TellUserBackupSucceeded("Clone was successful.");
            }
        }
    }
    //clone processing calculation
    private void ClonePerformer_Percentaged(ulong totalSectors, ulong blockSectors)
    {
        // A (0, 0) report resets the running sum so a new count begins.
        if (totalSectors == 0 && blockSectors == 0)
        {
            _bytesCopiedSoFar = 0;
        }
        _bytesCopiedSoFar += blockSectors;
        // The percentage is floored and capped at 100. For example, 995 of 1000 sectors gives 99,
        // and an empty sum gives 0.
        int iPercent = (int)Math.Floor(_bytesCopiedSoFar == 0 ? 0 : Math.Min((double)_bytesCopiedSoFar / totalSectors * 100, 100));
        // 100 is shown only once the sum has reached totalSectors; anything short of that is held
        // at 99.
        if (iPercent == 100 && _bytesCopiedSoFar < totalSectors)
        {
            iPercent = 99;
        }
        _currentProgress = iPercent;
        RaisePropertyChanged("CurrentProgressString");
    }
    /// <summary>
    /// 目前 Clone進度 : 第幾個 Partition / 共有幾個 Partition
    /// curretnPartition : 第幾個 Partition
    /// totalPartition : 共有幾個 Partitio
    /// </summary>
    private void ClonePerformer_UpdatePartition(int curretnPartition, int totalPartition)
    {
        // Status reads, for example, "Performing clone (Partition : 2 / 3) "; the setter already
        // raises the change, and the next line raises it again.
        Status = "Performing clone (Partition : " + curretnPartition.ToString() + " / " + totalPartition.ToString() + ") ";
        RaisePropertyChanged("Status");
    }
}
}

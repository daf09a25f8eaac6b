/*
 * AppState routes the UI's per-device data through one object that raises PropertyChanged. Reads
 * go through CurrentReadState, which picks the scoped device state if one is set, otherwise the
 * active device's state, otherwise an empty placeholder. Writes go to the scoped or active state
 * and are dropped when neither exists. Change notifications are raised only when the written state
 * is the active device's state. Switching ActiveDeviceKey refreshes bindings, the photo cache and
 * the initial sync. The class also holds global flags for the full-photo viewer, file operations
 * and chunked receives.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SolbeZa.Core.Auth;
using SolbeZa.Core.P2P;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;
using System.Windows.Threading;
using SolbeZa.Core.Util;

namespace SolbeZa.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// When non-null, this state takes priority over the active device for both reads and writes.
    /// Code can therefore fill in a non-active device without raising notifications for it.
    /// </summary>
    private ConnectedDeviceState? _scopedDeviceState;
    private string? _activeDeviceKey;
    private bool _hasPremium;

    public ReadOnlyObservableCollection<ConnectedDeviceState> ConnectedDevices { get; }

    public int ConnectedDevicesCount => _connectedDeviceItemsSource.Count;

    public bool HasMultipleConnectedDevices => ConnectedDevicesCount > 1;

    public string? ActiveDeviceKey
    {
        get => _activeDeviceKey;
        // An ordinal, case-sensitive comparison makes re-assigning the same key a no-op. On a real
        // change the follow-up steps run in a fixed order: bindings are refreshed first, then the
        // photo cache, then the initial sync request.
        private set
        {
            if (string.Equals(_activeDeviceKey, value, StringComparison.Ordinal))
                return;

            _activeDeviceKey = value;
            RefreshActiveDeviceBindings();
            UpdatePhotosCacheForActiveDevice();
            RequestInitialSyncForActiveDeviceAsync();
        }
    }

    public ConnectedDeviceState? ActiveDeviceState => TryGetConnectedDeviceState(_activeDeviceKey);

    /// <summary>
    /// The final fallback to _emptyDeviceState means getters built on this never dereference null,
    /// even before any device connects. Collections then come back empty rather than null.
    /// </summary>
    private ConnectedDeviceState CurrentReadState => _scopedDeviceState ?? ActiveDeviceState ?? _emptyDeviceState;

    public Device? Device
    {
        get => CurrentReadState.Device;
        // Assigning null acts as a logout and removes the scoped state, or else the active one. A
        // non-null device is applied to whatever state ResolveTargetStateForDevice picks.
        set
        {
            if (value == null)
            {
                var stateToLogout = _scopedDeviceState ?? ActiveDeviceState;
                if (stateToLogout != null)
                    RemoveConnectedDeviceState(stateToLogout.DeviceKey);
                return;
            }

            var target = ResolveTargetStateForDevice(value);
            ApplyDeviceToState(target, value);
        }
    }

    public DeviceStatus Status
    {
        get => CurrentReadState.Status;
        // This setter pattern recurs below. With no scoped or active state the write is silently
        // lost. The notification fires only when the target is the active device's state, because
        // that is what bound views show.
        set
        {
            var target = _scopedDeviceState ?? ActiveDeviceState;
            if (target == null)
                return;

            target.Status = value;
            if (ReferenceEquals(target, ActiveDeviceState))
                OnPropertyChanged(nameof(Status));
        }
    }

    public TabIdentifier SelectedTab
    {
        get => _selectedTab;
        set
        {
            _selectedTab = value;
            OnPropertyChanged(nameof(SelectedTab));
        }
    }
    
    public bool HasPremium
    {
        get => _hasPremium;
        private set
        {
            _hasPremium = value;
            OnPropertyChanged(nameof(HasPremium));
        }
    }

    /// <summary>
    /// Only the active device counts here; a scoped state with a device set does not make this
    /// true.
    /// </summary>
    public bool IsConnected => ActiveDeviceState?.Device != null;

    public bool PhotosSyncEnabled => Device?.PhotosSyncEnabled ?? false;
    
    public bool FileManagerEnabled => Device?.FileManagerEnabled ?? false;

    private readonly string _appVersion;
    public string AppVersion => _appVersion;

    private System.Threading.CancellationTokenSource? _p2pUiDisconnectClearCts;

    public string? WallpaperBase64
    {
        get => CurrentReadState.WallpaperBase64;
        set
        {
            var target = _scopedDeviceState ?? ActiveDeviceState;
            if (target == null)
                return;

            target.WallpaperBase64 = value;
            if (ReferenceEquals(target, ActiveDeviceState))
                OnPropertyChanged(nameof(WallpaperBase64));
        }
    }
    
    public SmsConversation? SelectedSmsConversation
    {
        get => CurrentReadState.SelectedSmsConversation;
        set
        {
            var target = _scopedDeviceState ?? ActiveDeviceState;
            if (target == null)
                return;

            target.SelectedSmsConversation = value;
            if (ReferenceEquals(target, ActiveDeviceState))
                OnPropertyChanged(nameof(SelectedSmsConversation));
        }
    }

    public void SelectSmsConversation(SmsConversation conversation)
    {
        // The conversation is selected even when null; only the read-marking step is skipped for
        // null.
        SelectedSmsConversation = conversation;
        if (conversation != null)
            MarkSmsConversationAsRead(conversation.Id);
    }

    public void MarkSmsConversationAsRead(SmsConversation conversation)
    {
        MarkSmsConversationAsRead(conversation?.Id);
    }

    /// <summary>
    /// Blank ids, unknown threads and threads with nothing unread return early. Read state is
    /// applied locally before anything is sent, so the UI updates at once. The HashSet-style Add
    /// acts as a guard: if the thread is already pending, no second markSmsRead goes out. The
    /// request is sent over the Sync server type to the conversation's source device.
    /// </summary>
    public void MarkSmsConversationAsRead(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return;

        var conversation = FindSmsConversation(threadId);
        if (conversation == null || !ConversationHasUnread(conversation))
            return;
        TryMarkSmsConversationAsReadViaNotification(conversation);

        ApplySmsConversationReadState(conversation);
        if (!_pendingSmsReadThreads.Add(threadId))
            return;

        SendMessageToDevice(
            "markSmsRead",
            new SmsActionRequest<string>(threadId),
            WebSocketServerType.Sync,
            conversation.SourceDeviceId);
    }

    public ConnectionType CurrentConnectionType
    {
        get => CurrentReadState.ConnectionType;
        set
        {
            var target = _scopedDeviceState ?? ActiveDeviceState;
            if (target == null)
                return;

            target.ConnectionType = value;
            if (ReferenceEquals(target, ActiveDeviceState))
                OnPropertyChanged(nameof(CurrentConnectionType));
        }
    }

    /// <summary>
    /// These values are read live from singleton services on each access and are not stored in this
    /// class.
    /// </summary>
    public bool HasP2PCredentials => AuthService.Instance.HasCredentials();
    public bool IsP2PEnabled => P2PSessionManager.Instance.IsEnabled;
    public SignalingState P2PSignalingState => P2PSessionManager.Instance.SignalingState;

    /// <summary>
    /// Each property returns the current read state's own collection instance. After a device
    /// switch these give different instances, so a binding holding an old instance keeps showing
    /// the previous device until it re-reads.
    /// </summary>
    public ObservableCollection<AppNotification> Notifications => CurrentReadState.Notifications;
    public ObservableCollection<SmsConversation> SmsConversations => CurrentReadState.SmsConversations;
    public ObservableCollection<PhoneCall> Calls => CurrentReadState.Calls;
    public ObservableCollection<AndroidApp> AndroidApps => CurrentReadState.AndroidApps;
    public ObservableCollection<PhotoAlbum> Albums => CurrentReadState.Albums;
    public ObservableCollection<PhotoItem> CurrentAlbumPhotos => CurrentReadState.CurrentAlbumPhotos;
    public ObservableCollection<FileItem> CurrentFiles => CurrentReadState.CurrentFiles;
    public ObservableCollection<StorageVolume> StorageVolumes => CurrentReadState.StorageVolumes;
    public ObservableCollection<FileTransferInfo> ActiveTransfers => CurrentReadState.ActiveTransfers;
    
    /// <summary>
    /// With no active state the comparison is null &gt; 0, which evaluates to false.
    /// </summary>
    public bool HasActiveTransfers => ActiveDeviceState?.ActiveTransfers.Count > 0;

    /// <summary>
    /// The first non-removable volume wins, then any volume, and null if the list is empty. For
    /// example, with [SD card (removable), internal], this returns internal.
    /// </summary>
    public StorageVolume? PrimaryVolume => 
        StorageVolumes.FirstOrDefault(v => !v.IsRemovable) ?? StorageVolumes.FirstOrDefault();

    public string? CurrentFilePath
    {
        get => CurrentReadState.CurrentFilePath;
        set
        {
            var target = _scopedDeviceState ?? ActiveDeviceState;
            if (target == null)
                return;

            target.CurrentFilePath = value;
            if (ReferenceEquals(target, ActiveDeviceState))
                OnPropertyChanged(nameof(CurrentFilePath));
        }
    }
    
    // Album Navigation
    public string? CurrentAlbumId
    {
        get => CurrentReadState.CurrentAlbumId;
        set
        {
            var target = _scopedDeviceState ?? ActiveDeviceState;
            if (target == null)
                return;

            target.CurrentAlbumId = value;
            // IsViewingAlbum is derived from CurrentAlbumId, so both are notified together. Only
            // the active state raises them, matching IsViewingAlbum's use of ActiveDeviceState.
            if (ReferenceEquals(target, ActiveDeviceState))
            {
                OnPropertyChanged(nameof(CurrentAlbumId));
                OnPropertyChanged(nameof(IsViewingAlbum));
            }
        }
    }

    public string? CurrentAlbumName
    {
        get => CurrentReadState.CurrentAlbumName;
        set
        {
            var target = _scopedDeviceState ?? ActiveDeviceState;
            if (target == null)
                return;

            target.CurrentAlbumName = value;
            if (ReferenceEquals(target, ActiveDeviceState))
                OnPropertyChanged(nameof(CurrentAlbumName));
        }
    }

    public bool IsViewingAlbum => ActiveDeviceState?.CurrentAlbumId != null;
    
    // Full Photo Viewer
    private string? _fullPhotoPath;
    public string? FullPhotoPath
    {
        get => _fullPhotoPath;
        // A non-null path ends the loading phase. The overlay stays visible while loading or while
        // a path is set, so clearing both hides it.
        set
        {
            _fullPhotoPath = value;
            OnPropertyChanged(nameof(FullPhotoPath));
            if (value != null)
                IsLoadingFullPhoto = false;
            OnPropertyChanged(nameof(IsFullPhotoOverlayVisible));
        }
    }

    private PhotoItem? _currentFullPhotoItem;
    public PhotoItem? CurrentFullPhotoItem
    {
        get => _currentFullPhotoItem;
        // The index and navigation flags are derived from this item, so all are re-notified
        // whenever it changes.
        set
        {
            _currentFullPhotoItem = value;
            OnPropertyChanged(nameof(CurrentFullPhotoItem));
            OnPropertyChanged(nameof(CurrentFullPhotoIndex));
            OnPropertyChanged(nameof(CanNavigatePreviousFullPhoto));
            OnPropertyChanged(nameof(CanNavigateNextFullPhoto));
        }
    }

    private bool _isLoadingFullPhoto;
    public bool IsLoadingFullPhoto
    {
        get => _isLoadingFullPhoto;
        set
        {
            _isLoadingFullPhoto = value;
            OnPropertyChanged(nameof(IsLoadingFullPhoto));
            OnPropertyChanged(nameof(IsFullPhotoOverlayVisible));
        }
    }
    public bool IsFullPhotoOverlayVisible => IsLoadingFullPhoto || FullPhotoPath != null;

    /// <summary>
    /// This returns -1 when no item is shown or the item is not in CurrentAlbumPhotos. With 5
    /// photos and the item at index 4, CanNavigateNextFullPhoto is false (4 &lt; 4 fails) and
    /// CanNavigatePreviousFullPhoto is true.
    /// </summary>
    public int CurrentFullPhotoIndex
    {
        get
        {
            if (CurrentFullPhotoItem != null)
                return CurrentAlbumPhotos.IndexOf(CurrentFullPhotoItem);
            return -1;
        }
    }

    public bool CanNavigatePreviousFullPhoto => CurrentFullPhotoIndex > 0;

    /// <summary>
    /// The index &gt;= 0 check keeps an item missing from the album from enabling forward
    /// navigation.
    /// </summary>
    public bool CanNavigateNextFullPhoto => 
        CurrentFullPhotoIndex >= 0 && CurrentFullPhotoIndex < CurrentAlbumPhotos.Count - 1;

    private bool _isLoadingPhotos;
    public bool IsLoadingPhotos
    {
        get => _isLoadingPhotos;
        set
        {
            _isLoadingPhotos = value;
            OnPropertyChanged(nameof(IsLoadingPhotos));
        }
    }

    private bool _isFileOperationPending;
    public bool IsFileOperationPending
    {
        get => _isFileOperationPending;
        set
        {
            _isFileOperationPending = value;
            OnPropertyChanged(nameof(IsFileOperationPending));
        }
    }

    private string? _fileOperationMessage;
    public string? FileOperationMessage
    {
        get => _fileOperationMessage;
        set
        {
            _fileOperationMessage = value;
            OnPropertyChanged(nameof(FileOperationMessage));
        }
    }
    
    // Internal receiving state
    private int _expectedSmsChunks = 0;
    /// <summary>
    /// Expected chunk counts for multi-part transfers. A value of 0 means no transfer of that kind
    /// is being received.
    /// </summary>
    private int _expectedCallChunks = 0;
    /// <summary>
    /// Identifies which album's photo chunks are being gathered, alongside
    /// _albumPhotoExpectedChunks.
    /// </summary>
    private string? _albumPhotoChunkId = null;
    private int _albumPhotoExpectedChunks = 0;
    private System.Threading.CancellationTokenSource? _albumUiPopulationCts;
    private System.Threading.CancellationTokenSource? _activeAlbumThumbnailRequestCts;
    /// <summary>
    /// Id of the full-size photo whose chunks are arriving, paired with _fullPhotoExpectedChunks.
    /// </summary>
    private string? _receivingFullPhotoId = null;
    private int _fullPhotoExpectedChunks = 0;
    private string? _pendingPhotoRequestId = null;
    /// <summary>
    /// Batch sizes for filling album UI collections and for thumbnail requests on an opened album;
    /// both are 120 items per batch.
    /// </summary>
    private const int AlbumUiBatchSize = 120;
    private const int OpenAlbumThumbnailBatchSize = 120;
    
    private DispatcherTimer? _clipboardTimer;
    /// <summary>
    /// Last clipboard text seen, kept next to the clipboard timer used for polling.
    /// </summary>
    private string? _lastClipboardText;
    private int _expectedAppIconChunks = 0;

    public event PropertyChangedEventHandler? PropertyChanged;
} 

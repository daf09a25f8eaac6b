/*
 * Routes each message from the phone by its type string to code that updates the shared observable
 * state: device info and wallpaper, status, notifications, call history and SMS threads, with the
 * other types handed to dedicated handlers. Incoming notifications pass a chain of filters (stale,
 * already dismissed, duplicate, app not listening, muted) before they are inserted newest-first
 * and shown as a Windows toast. Call and SMS history arrive either whole or in indexed chunks, and
 * chunks are buffered by index until the announced total is present. Phone SMS and locally typed
 * optimistic SMS both go through UpsertSmsMessage, which finds or creates the thread, merges by Id
 * or by pending outgoing match, and then refreshes it. Records are stamped with the key and name
 * from _scopedDeviceState, and _pendingSmsReadThreads forces threads to read during normalization
 * until a read confirmation arrives.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;

namespace SolbeZa.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    // ── Dispatch from phone ──────────────────────────────────────────────────
    private void DispatchMessage(string type, JsonElement? data)
    {
        // Every payload case carries a `when data.HasValue` guard, so a message without data
        // matches no case and is ignored, just like an unknown type.
        switch (type)
        {
            case "device" when data.HasValue:
                {
                    // A null deserialization result keeps the previous Device rather than clearing
                    // it.
                    var dev = JsonSerializer.Deserialize<Device>(data.Value.GetRawText());
                    if (dev is not null) Device = dev;

                    // The wallpaper is only taken when it is a non-empty string, so a device
                    // message without one keeps the last WallpaperBase64.
                    if (data.Value.TryGetProperty("wallpaper", out var wpEl) &&
                        wpEl.ValueKind == JsonValueKind.String)
                    {
                        var base64 = wpEl.GetString();
                        if (!string.IsNullOrEmpty(base64))
                            WallpaperBase64 = base64;
                    }
                    break;
                }

            case "status" when data.HasValue:
                {
                    var st = JsonSerializer.Deserialize<DeviceStatus>(data.Value.GetRawText());
                    if (st is not null) Status = st;
                    break;
                }

            case "notification" when data.HasValue:
                {
                    var notif = JsonSerializer.Deserialize<AppNotification>(data.Value.GetRawText());
                    if (notif is not null)
                    {
                        // The scoped device is read once into a local, so the stamping, stale
                        // check and dismissed check below all use the same instance.
                        var scopedDevice = _scopedDeviceState;
                        notif.SourceDeviceId =  scopedDevice?.DeviceKey;
                        notif.SourceDeviceName = scopedDevice?.DisplayName;

                        // The normalized title and body are used only for the two trace outputs;
                        // the stored notification keeps its original text.
                        var title = NormalizeNotificationText(notif.Title);
                        var body = NormalizeNotificationText(notif.Body);
                        System.Diagnostics.Trace.WriteLine(
                            $"[Notifications] Received package={notif.Package} nid={notif.Nid} systemKey={notif.SystemKey} title='{title}' body='{body}'");
                        LogNotificationTrace(
                            $"RECEIVED package={notif.Package} nid={notif.Nid} systemKey={notif.SystemKey} title='{title}' body='{body}' totalBefore={Notifications.Count}");

                        // The stale check needs both times to be positive: PostTime 1000 with
                        // ConnectionTimeMs 5000 is dropped as older than the connection, while a
                        // zero on either side skips the check.
                        if (notif.PostTime > 0 && scopedDevice?.ConnectionTimeMs > 0 && notif.PostTime < scopedDevice.ConnectionTimeMs)
                        {
                            System.Diagnostics.Trace.WriteLine(
                                $"[Notifications] Skipped stale nid={notif.Nid} postTime={notif.PostTime} connectionTime={scopedDevice.ConnectionTimeMs}");
                            LogNotificationTrace(
                                $"SKIP_STALE nid={notif.Nid} postTime={notif.PostTime} connectionTime={scopedDevice.ConnectionTimeMs}");
                            break;
                        }

                        // Notifications whose IDs were already dismissed are ignored so they
                        // don't reappear.
                        if (!string.IsNullOrEmpty(notif.Nid) && scopedDevice != null &&
                            scopedDevice.DismissedNotificationIds.Contains(notif.Nid))
                        {
                            System.Diagnostics.Trace.WriteLine(
                                $"[Notifications] Skipped dismissed nid={notif.Nid}");
                            LogNotificationTrace($"SKIP_DISMISSED nid={notif.Nid}");
                            break;
                        }

                        // The duplicate check runs only after the stale and dismissed filters, so
                        // those two reasons are what gets logged when they apply.
                        if (IsDuplicateNotification(notif))
                        {
                            System.Diagnostics.Trace.WriteLine(
                                $"[Notifications] Skipped duplicate nid={notif.Nid} title='{title}'");
                            LogNotificationTrace(
                                $"SKIP_DUPLICATE nid={notif.Nid} title='{title}' body='{body}'");
                            break;
                        }

                        // An app missing from AndroidApps gives null and the notification passes;
                        // only a known app with Listening off is dropped, and unlike the filters
                        // above this drop and the mute drop write no trace.
                        var app = AndroidApps.FirstOrDefault(a => a.PackageName == notif.Package);
                        if (app != null && !app.Listening)
                            break;

                        if (IsPackageTemporarilyMuted(notif.Package))
                            break;

                        // Inserting at index 0 keeps the list newest-first; the toast gets the app
                        // icon URL, or null when the package is unknown.
                        Notifications.Insert(0, notif);
                        System.Diagnostics.Trace.WriteLine(
                            $"[Notifications] Added nid={notif.Nid}; total={Notifications.Count}");
                        LogNotificationTrace(
                            $"ADDED nid={notif.Nid} title='{title}' body='{body}' totalAfter={Notifications.Count}");
                        WindowsNotificationService.ShowAndroidNotification(notif, app?.IconUrl);
                    }
                    break;
                }

            case "notificationUpdate" when data.HasValue:
                {
                    // The "id" property wins, and "nid" is consulted only when "id" is absent or
                    // empty.
                    string? updNid = null;
                    if (data.Value.TryGetProperty("id", out var updIdEl))
                        updNid = updIdEl.GetString();
                    if (string.IsNullOrEmpty(updNid) && data.Value.TryGetProperty("nid", out var updNidEl))
                        updNid = updNidEl.GetString();

                    // Only dismissals are acted on: either dismissed true or an action equal to
                    // "dismiss" ignoring case; any other update leaves the list untouched.
                    var isDismissed = (data.Value.TryGetProperty("dismissed", out var updDismissedEl) && updDismissedEl.GetBoolean());
                    var updAction = data.Value.TryGetProperty("action", out var updActionEl) ? updActionEl.GetString() : "";
                    if (!isDismissed && !string.Equals(updAction, "dismiss", StringComparison.OrdinalIgnoreCase))
                        break;

                    AppNotification? toRemove = null;
                    if (!string.IsNullOrEmpty(updNid))
                        toRemove = Notifications.FirstOrDefault(n => n.Nid == updNid);

                    // Without a match by id, the fallback matches by package, with title and body
                    // acting as wildcards when empty; the first hit in the newest-first list is
                    // removed, and no package means nothing is removed.
                    if (toRemove == null)
                    {
                        var targetPkg = data.Value.TryGetProperty("package", out var pkgEl) ? pkgEl.GetString() : null;
                        var targetTitle = data.Value.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
                        var targetBody = data.Value.TryGetProperty("body", out var bodyEl) ? bodyEl.GetString() : null;
                        if (!string.IsNullOrEmpty(targetPkg))
                            toRemove = Notifications.FirstOrDefault(n =>
                                n.Package == targetPkg &&
                                (string.IsNullOrEmpty(targetTitle) || n.Title == targetTitle) &&
                                (string.IsNullOrEmpty(targetBody) || n.Body == targetBody));
                    }

                    if (toRemove != null)
                        Notifications.Remove(toRemove);
                    break;
                }

            case "notificationActionResponse" when data.HasValue:
                HandleNotificationActionResponse(data.Value);
                break;

            case "toggleAppNotifResponse" when data.HasValue:
                HandleToggleAppNotifResponse(data.Value);
                break;

            // A full history replaces Calls at once; the chunked variant below buffers first.
            case "callHistory" when data.HasValue:
                if (data.Value.TryGetProperty("calls", out var callsEl))
                    ApplyCalls(callsEl);
                break;

            case "callHistoryChunk" when data.HasValue:
                HandleCallChunk(data.Value);
                break;

            case "smsHistory" when data.HasValue:
                if (data.Value.TryGetProperty("conversations", out var convsEl))
                    ApplySms(convsEl);
                break;

            case "smsHistoryChunk" when data.HasValue:
                HandleSmsChunk(data.Value);
                break;

            case "newSms" when data.HasValue:
                HandleNewSms(data.Value);
                break;

            case "smsSent" when data.HasValue:
                HandleSmsSent(data.Value);
                break;

            case "smsReadConfirmation" when data.HasValue:
                HandleSmsReadConfirmation(data.Value);
                break;

            case "appIcons" when data.HasValue:
                HandleAppIcons(data.Value);
                break;

            case "appIconsChunk" when data.HasValue:
                HandleAppIconsChunk(data.Value);
                break;

            case "albumsList" when data.HasValue:
            {
                  HandleAlbumsList(data.Value);
                  break;
            }

            case "albumPhotosList" when data.HasValue:
            {
                    HandleAlbumPhotosList(data.Value);
                    break;
            }
            case "albumPhotosListStart"when data.HasValue: 
                    HandleAlbumPhotosListStart(data.Value);
                    break;
                case "albumPhotosListChunk"when data.HasValue: 
                    HandleAlbumPhotosListChunk(data.Value);
                    break;
                case "albumPhotosListComplete"when data.HasValue: 
                    HandleAlbumPhotosListComplete(data.Value);
                    break;

                case "albumPhotosUnchanged" when data.HasValue:
                    HandleAlbumPhotosUnchanged(data.Value);
                    break;
                case "thumbnailsList" when data.HasValue:
                    HandleThumbnailsList(data.Value);
                    break;

                case "fullPhotoChunk" when data.HasValue: 
                    HandleFullPhotoChunk(data.Value);
                    break;
                case "fullPhotoComplete" when data.HasValue: 
                    HandleFullPhotoComplete(data.Value);
                    break;
                case "storageList" when data.HasValue:
                    HandleStorageList(data.Value);
                    break;
                case "fileList" when data.HasValue:
                    HandleFileList(data.Value);
                    break;
                case "fileTransferInit" when data.HasValue:
                    HandleFileTransferInit(data.Value);
                    break;
                case "fileChunk" when data.HasValue:
                    HandleFileChunk(data.Value);
                    break;
                case "fileTransferComplete" when data.HasValue:
                    HandleFileTransferComplete(data.Value);
                    break;
                case "fileOperationResponse" when data.HasValue:
                    HandleFileOperationResponse(data.Value);
                    break;
                case "clipboardUpdate" when data.HasValue:
                    HandleClipboardUpdate(data.Value);
                    break;

                // Media control requests are always answered with success false and the echoed
                // action, and no reply is sent when the action property is missing.
                case "macMediaControl" when data.HasValue:
                    if (data.Value.TryGetProperty("action", out var actionEl))
                        WebSocketServerManager.Instance.SendMessage("macMediaControlResponse", new
                        {
                            action = actionEl.GetString(),
                            success = false
                        });
                    break;

        }
    }

    /// <summary>
    /// A chunk missing its index, total or calls is ignored without touching the buffer.
    /// </summary>
    private void HandleCallChunk(JsonElement data)
    {
        if (!data.TryGetProperty("chunkIndex", out var chunkIndexEl)) return;
        if (!data.TryGetProperty("totalChunks", out var totalChunksEl)) return;
        if (!data.TryGetProperty("calls", out var callsEl)) return;

        var chunkIndex = chunkIndexEl.GetInt32();
        var totalChunks = totalChunksEl.GetInt32();

        // The buffer resets when a new transfer starts (index 0) or the total changes, so chunks
        // of different transfers are not mixed.
        if (chunkIndex == 0 || _expectedCallChunks != totalChunks)
        {
            _callChunks.Clear();
            _expectedCallChunks = totalChunks;
        }

        // A null result stores nothing for this index, so the count cannot reach the total until
        // that index arrives again.
        var callsInChunk = JsonSerializer.Deserialize<System.Collections.Generic.List<PhoneCall>>(callsEl.GetRawText());
        if (callsInChunk is not null)
        {
            // A repeated index overwrites its entry instead of counting twice.
            _callChunks[chunkIndex] = callsInChunk;
        }

        // With totalChunks 3, indexes 0, 1 and 2 fill the buffer, and the third arrival in any
        // order triggers the apply, concatenated in index order.
        if (_callChunks.Count == _expectedCallChunks)
        {
            ApplyCalls(_callChunks.OrderBy(kv => kv.Key).SelectMany(kv => kv.Value));
        }
    }

    private void ApplyCalls(System.Text.Json.JsonElement el)
    {
        // A null list leaves the current Calls untouched, because Clear happens only in the other
        // overload.
        var calls = JsonSerializer.Deserialize<System.Collections.Generic.List<PhoneCall>>(el.GetRawText());
        if (calls is not null)
        {
            ApplyCalls(calls);
        }
    }

    /// <summary>
    /// Replaces Calls completely, newest StartTime first, stamping each call with the scoped device
    /// key and name.
    /// </summary>
    private void ApplyCalls(System.Collections.Generic.IEnumerable<PhoneCall> calls)
    {
        var deviceKey = _scopedDeviceState?.DeviceKey;
        var deviceName = _scopedDeviceState?.DisplayName;
        Calls.Clear();
        foreach (var c in calls.OrderByDescending(c => c.StartTime))
        {
            c.SourceDeviceId = deviceKey;
            c.SourceDeviceName = deviceName;
            Calls.Add(c);
        }
    }

    /// <summary>
    /// Same buffering rules as HandleCallChunk, applied to SMS conversations with their own buffer
    /// and expected count.
    /// </summary>
    private void HandleSmsChunk(JsonElement data)
    {
        if (!data.TryGetProperty("chunkIndex", out var chunkIndexEl)) return;
        if (!data.TryGetProperty("totalChunks", out var totalChunksEl)) return;
        if (!data.TryGetProperty("conversations", out var convsEl)) return;

        var chunkIndex = chunkIndexEl.GetInt32();
        var totalChunks = totalChunksEl.GetInt32();

        if (chunkIndex == 0 || _expectedSmsChunks != totalChunks)
        {
            _smsChunks.Clear();
            _expectedSmsChunks = totalChunks;
        }

        var convsInChunk = JsonSerializer.Deserialize<System.Collections.Generic.List<SmsConversation>>(convsEl.GetRawText());
        if (convsInChunk is not null)
        {
            _smsChunks[chunkIndex] = convsInChunk;
        }

        if (_smsChunks.Count == _expectedSmsChunks)
        {
            ApplySms(_smsChunks.OrderBy(kv => kv.Key).SelectMany(kv => kv.Value));
        }
    }

    private void ApplySms(System.Text.Json.JsonElement el)
    {
        // A null list leaves the current conversations and selection untouched.
        var convs = JsonSerializer.Deserialize<System.Collections.Generic.List<SmsConversation>>(el.GetRawText());
        if (convs is not null)
        {
            ApplySms(convs);
        }
    }

    private void ApplySms(System.Collections.Generic.IEnumerable<SmsConversation> convs)
    {
        var deviceKey = _scopedDeviceState?.DeviceKey;
        var deviceName = _scopedDeviceState?.DisplayName;
        // The selected thread Id is saved before Clear because the selected object is replaced;
        // afterwards it is looked up again by Id in the new list.
        var selectedThreadId = SelectedSmsConversation?.Id;
        SmsConversations.Clear();
        // Ordering uses the timestamp fields as received, before NormalizeSmsConversation
        // recomputes LastMessage and Timestamp.
        foreach (var conv in convs.OrderByDescending(GetSmsConversationTimestamp))
        {
            conv.SourceDeviceId = deviceKey;
            conv.SourceDeviceName = deviceName;
            foreach (var message in conv.Messages)
            {
                message.SourceDeviceId = deviceKey;
                message.SourceDeviceName = deviceName;
            }

            NormalizeSmsConversation(conv);
            SmsConversations.Add(conv);
        }

        // A saved Id that no longer exists gives null from FindSmsConversation, so a vanished
        // thread also clears the selection.
        if (!string.IsNullOrWhiteSpace(selectedThreadId))
            SelectedSmsConversation = FindSmsConversation(selectedThreadId);
        else if (SelectedSmsConversation is not null)
            SelectedSmsConversation = null;
    }

    /// <summary>
    /// Any exception from deserialization or the upsert is traced and the message is dropped, so
    /// one bad payload does not escape this handler.
    /// </summary>
    private void HandleNewSms(JsonElement data)
    {
        try
        {
            var message = JsonSerializer.Deserialize<SmsMessage>(data.GetRawText());
            if (message is null)
                return;

            message.SourceDeviceId = _scopedDeviceState?.DeviceKey;
            message.SourceDeviceName = _scopedDeviceState?.DisplayName;

            UpsertSmsMessage(message);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[AppState] newSms dropped: {ex.Message}");
        }
    }

    private void HandleSmsSent(JsonElement data)
    {
        try
        {
            // A missing "success" counts as failure, and a missing or empty address ignores the
            // response.
            var success = data.TryGetProperty("success", out var successEl) && successEl.GetBoolean();
            var address = data.TryGetProperty("address", out var addrEl) ? addrEl.GetString() : null;
            if (string.IsNullOrEmpty(address)) return;

            // Find the conversation containing "sending" messages to this address
            var conv = SmsConversations.FirstOrDefault(c => 
                c.Messages.Any(m => !m.IsIncoming && m.SendStatus == "sending" && m.Address == address));
            
            if (conv == null) return;

            // Update the latest "sending" message
            var lastMsg = conv.Messages.LastOrDefault(m => 
                !m.IsIncoming && m.SendStatus == "sending" && m.Address == address);
            if (lastMsg != null)
            {
                lastMsg.SendStatus = success ? "sent" : "failed";
            }

            RefreshSmsConversation(conv, null);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[AppState] smsSent not applied: {ex.Message}");
        }
    }

    private void HandleSmsReadConfirmation(JsonElement data)
    {
        // A blank threadId makes the confirmation a no-op.
        var threadId = data.TryGetProperty("threadId", out var threadIdEl) ? threadIdEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return;
        }

        // The thread leaves the pending set even if its conversation is not loaded, so later
        // normalization no longer forces it to read.
        _pendingSmsReadThreads.Remove(threadId);

        var conversation = FindSmsConversation(threadId);
        if (conversation is null)
        {
            return;
        }

        ApplySmsConversationReadState(conversation);
    }

    /// <summary>
    /// Adds a locally typed message with a fresh GUID Id and status "sending", before the phone
    /// reports it, so it shows at once.
    /// </summary>
    public void AddOptimisticOutgoingSms(SmsConversation conversation, string address, string body)
    {
        var optimisticMessage = new SmsMessage
        {
            Id = Guid.NewGuid().ToString(),
            ThreadId = conversation.Id,
            Address = address,
            ContactName = conversation.ContactName,
            ContactPhoto = conversation.ContactPhoto,
            Body = body,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsIncoming = false,
            IsRead = true,
            SendStatus = "sending",
            SourceDeviceId = conversation.SourceDeviceId ?? ActiveDeviceKey,
            SourceDeviceName = conversation.SourceDeviceName ?? ActiveDeviceState?.DisplayName
        };

        // Pending matching is off here so the new message is never merged into an older pending
        // one; a later phone copy can merge into it through FindPendingOutgoingMessage, and
        // HandleSmsSent can set it to "sent" or "failed".
        UpsertSmsMessage(optimisticMessage, allowPendingMatch: false);
    }

    /// <summary>
    /// Blank ids give null; the comparison is ordinal, so Ids differing only in case are different
    /// threads.
    /// </summary>
    private SmsConversation? FindSmsConversation(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return null;

        return SmsConversations.FirstOrDefault(c => string.Equals(c.Id, threadId, StringComparison.Ordinal));
    }

    private bool IsSelectedSmsConversation(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return false;

        return string.Equals(SelectedSmsConversation?.Id, threadId, StringComparison.Ordinal);
    }


    /// <summary>
    /// A thread counts as unread from its counter or from any incoming unread message, whichever is
    /// set.
    /// </summary>
    private static bool ConversationHasUnread(SmsConversation conversation)
        => conversation.UnreadCount > 0 || conversation.Messages.Any(message => message.IsIncoming && !message.IsRead);

    /// <summary>
    /// The timestamp comes from LastMessage, then the last message in the list, then the
    /// conversation's own Timestamp.
    /// </summary>
    private static long GetSmsConversationTimestamp(SmsConversation conversation)
        => conversation.LastMessage?.Timestamp ?? conversation.Messages.LastOrDefault()?.Timestamp ?? conversation.Timestamp;

    private static int CalculateUnreadMessages(SmsConversation conversation)
        => conversation.Messages.Count(message => message.IsIncoming && !message.IsRead);

    /// <summary>
    /// Sorts by Timestamp with an ordinal Id tie-break so messages with equal times keep a stable
    /// order.
    /// </summary>
    private void NormalizeSmsConversation(SmsConversation conversation)
    {
        var orderedMessages = conversation.Messages
            .OrderBy(message => message.Timestamp)
            .ThenBy(message => message.Id, StringComparer.Ordinal)
            .ToList();

        // This assigns a new collection instance, so anything still holding the old Messages
        // collection sees no further changes.
        conversation.Messages = new ObservableCollection<SmsMessage>(orderedMessages);
        conversation.LastMessage = orderedMessages.LastOrDefault();
        // A thread with no messages keeps its previous Timestamp.
        conversation.Timestamp = conversation.LastMessage?.Timestamp ?? conversation.Timestamp;

        var hasPendingLocalRead = _pendingSmsReadThreads.Contains(conversation.Id);

        // A pending local read or an UnreadCount of 0 from the phone marks every incoming message
        // read and clears the pending entry.
        if (hasPendingLocalRead || conversation.UnreadCount == 0)
        {
            foreach (var message in conversation.Messages.Where(message => message.IsIncoming && !message.IsRead))
                message.IsRead = true;

            conversation.UnreadCount = 0;
            _pendingSmsReadThreads.Remove(conversation.Id);
            return;
        }

        // Otherwise the count is recomputed from the messages: a phone count of 2 with 3 unread
        // incoming messages becomes 3.
        conversation.UnreadCount = CalculateUnreadMessages(conversation);
    }

    /// <summary>
    /// Returns the existing thread by ThreadId, or creates one from the message's fields and puts
    /// it at the top of the list.
    /// </summary>
    private SmsConversation GetOrCreateSmsConversation(SmsMessage message)
    {
        var conversation = FindSmsConversation(message.ThreadId);
        if (conversation is not null)
            return conversation;

        conversation = new SmsConversation
        {
            Id = message.ThreadId,
            Participants = !string.IsNullOrWhiteSpace(message.Address) ? new System.Collections.Generic.List<string> { message.Address } : new System.Collections.Generic.List<string>(),
            ContactName = message.ContactName,
            ContactPhoto = message.ContactPhoto,
            Messages = new ObservableCollection<SmsMessage>(),
            LastMessage = null,
            UnreadCount = 0,
            Timestamp = message.Timestamp,
            IsGroupChat = false,
            SourceDeviceId = message.SourceDeviceId,
            SourceDeviceName = message.SourceDeviceName
        };

        SmsConversations.Insert(0, conversation);
        return conversation;
    }

    private void UpsertSmsMessage(SmsMessage message, bool allowPendingMatch = true)
    {
        // Messages without a ThreadId cannot be placed in a thread and are dropped.
        if (string.IsNullOrWhiteSpace(message.ThreadId))
            return;

        var conversation = GetOrCreateSmsConversation(message);
        ApplySmsConversationMetadata(conversation, message);

        // An incoming message to the open thread is marked read at once, and the thread is marked
        // read after the refresh below.
        var shouldMarkConversationAsRead = message.IsIncoming && IsSelectedSmsConversation(message.ThreadId);
        if (shouldMarkConversationAsRead)
        {
            message.IsRead = true;
        }

        // A blank incoming Id never matches, so such messages go to the pending match or are
        // inserted as new.
        var existingMessage = conversation.Messages.FirstOrDefault(current =>
            !string.IsNullOrWhiteSpace(message.Id) &&
            string.Equals(current.Id, message.Id, StringComparison.Ordinal));

        SmsMessage finalMessage;

        if (existingMessage is not null)
        {
            // Merging by Id promotes an outgoing message still "sending" to "sent"; incoming
            // messages and other statuses pass null.
            MergeSmsMessage(existingMessage, message, message.IsIncoming ? null : (existingMessage.SendStatus == "sending" ? "sent" : null));
            finalMessage = existingMessage;
        }
        else
        {
            // A pending outgoing message found by FindPendingOutgoingMessage takes the confirmed
            // copy and becomes "sent".
            var pendingOutgoingMessage = allowPendingMatch ? FindPendingOutgoingMessage(conversation, message) : null;

            if (pendingOutgoingMessage is not null)
            {
                MergeSmsMessage(pendingOutgoingMessage, message, "sent");
                finalMessage = pendingOutgoingMessage;
            }
            else
            {
                // An outgoing message with no status is treated as already sent, while an
                // optimistic one keeps "sending".
                if (!message.IsIncoming && string.IsNullOrWhiteSpace(message.SendStatus))
                {
                    message.SendStatus = "sent";
                }

                InsertSmsMessageSorted(conversation, message);
                finalMessage = message;
            }
        }

        // Refresh runs in every path with the instance that is now stored, whether merged or newly
        // inserted.
        RefreshSmsConversation(conversation, finalMessage);

        if (shouldMarkConversationAsRead)
        {
            MarkSmsConversationAsRead(conversation.Id);
        }
    }
}

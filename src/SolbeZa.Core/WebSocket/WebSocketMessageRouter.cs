/*
 * Sorts each incoming WebSocket message into one of four server channels by its type name. A
 * single static switch acts as a lookup table. Types it does not list fall back to the Main
 * channel, so callers always get a usable destination.
 */
namespace SolbeZa.Core.WebSocket
{
    /// <summary>
    /// Holds no state, so the method can be called from any thread without setup or call order.
    /// </summary>
    public static class WebSocketMessageRouter
    {
        /// <summary>
        /// The result depends only on the type string. Listed names map to their group, and
        /// anything else, including null or an empty string, yields Main.
        /// </summary>
        public static WebSocketServerType RouteForMessageType(string type)
        {
            // The C# string switch compares exact, case-sensitive text. For example, "Ping" or "
            // ping" matches no case and reaches the default.
            switch (type)
            {
                // Main
                case "device":
                // Requests and their replies (for example "launchApp" and "launchAppResponse")
                // share this group, so both directions of an exchange go to the same channel.
                case "status":
                case "macInfo":
                case "notification":
                case "notificationAction":
                case "notificationUpdate":
                case "notificationActionResponse":
                case "dismissalResponse":
                case "launchAppResponse":
                case "disconnectRequest":
                case "clipboardUpdate":
                case "macMediaControl":
                case "macMediaControlResponse":
                case "mediaControlResponse":
                case "ping":
                case "pong":
                case "mobilePing":
                case "mobilePong":
                case "touchEvent":
                case "wakeUpRequest":
                case "stopMirroring":
                case "testConnection":
                case "toggleAppNotif":
                case "startMirroring":
                case "mirroringFrame":
                case "testConnectionResponse":
                case "toggleAppNotifResponse":
                case "launchApp":
                case "mirroringStarted":
                case "mirroringStopped":
                case "keyEvent":
                    return WebSocketServerType.Main;

                // Sync
                case "newSms":
                // SMS, call and app-icon traffic goes here, including chunked history replies. A
                // type added on the phone side but missing from this list would silently go to
                // Main instead.
                case "smsSent":
                case "sendSms":
                case "incomingCall":
                case "requestSmsHistory":
                case "smsHistoryChunk":
                case "requestAppIcons":
                case "callAction":
                case "callUpdate":
                case "smsHistory":
                case "appIconsChunk":
                case "callHistoryChunk":
                case "appIcons":
                case "callHistory":
                case "markSmsRead":
                case "smsMarkRead":
                case "smsReadConfirmation":
                    return WebSocketServerType.Sync;

                // Photos
                case "photoDeleted":
                // Album listing, delta, thumbnail and full-photo chunk messages all route to
                // Photos. The Start, Chunk and Complete steps of a sequence therefore stay on one
                // channel.
                case "albumChanged":
                case "requestAlbumPhotos":
                case "requestThumbnails":
                case "fullPhotoComplete":
                case "albumPhotosList":
                case "cancelFullPhoto":
                case "albumPhotosListComplete":
                case "albumPhotosListStart":
                case "albumPhotosListChunk":
                case "albumPhotosUnchanged":
                case "albumsList":
                case "syncPhotos":
                case "requestAlbums":
                case "thumbnailsList":
                case "fullPhotoChunk":
                case "photosMetadata":
                case "albumPhotosDelta":
                case "requestFullPhoto":
                case "albumPhotosDeltaStart":
                case "albumPhotosDeltaChunk":
                case "albumPhotosDeltaComplete":
                    return WebSocketServerType.Photos;

                // Files
                case "fileChunkAck":
                // Transfer, sync-pair, conflict and file-operation messages route to Files.
                // "fileChunk" and "fileChunkAck" land on the same channel.
                case "createFolder":
                case "downloadFile":
                case "requestStorageList":
                case "downloadFilesAsZip":
                case "requestFileList":
                case "requestFileSync":
                case "syncPairCreated":
                case "syncPairDeleted":
                case "fileTransferComplete":
                case "renameFile":
                case "deleteFile":
                case "fileChunk":
                case "fileTransferInit":
                case "transferVerified":
                case "conflictDetected":
                case "conflictResolved":
                case "fileList":
                case "copyFile":
                case "moveFile":
                case "storageList":
                case "fileChanged":
                case "fileOperationResponse":
                    return WebSocketServerType.Files;

                // A switch on a null string matches no case and lands here, so
                // RouteForMessageType(null) returns Main rather than throwing.
                default:
                    return WebSocketServerType.Main;
            }
        }
    }
}

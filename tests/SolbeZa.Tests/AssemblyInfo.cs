// The tests share process-wide singletons (SettingsStore, WebSocketServerManager, P2PSessionManager).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

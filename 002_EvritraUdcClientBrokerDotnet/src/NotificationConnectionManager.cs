using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Udc.ClientBroker.Dotnet
{
    /// <summary>
    /// Manages persistent connection to notification service with intelligent retry and reconnection
    /// </summary>
    public class NotificationConnectionManager : IDisposable
    {
        // ======================================================================
        // Persistent Connection Management
        // ======================================================================
        
        // Background thread management
        private Thread _persistentThread;
        
        // Persistent connection - created once and reused for all commands
        private NotificationBaseWrapper _persistentConnection;
        private NotificationBaseWrapper.NotificationResultCallback _applicationCallback; // Application's callback (stored, called first)
        private NotificationBaseWrapper.NotificationResultCallback _compositeCallback; // Composite callback (internal handler + application callback)
        
        // Thread synchronization
        private object _lock;  // Lock for pending commands
        private object _stateLock;  // Lock for connection state
        private volatile bool _disposed;
        /// <summary>
        /// This is set together with _pendingTcs when a command is queued, and both are cleared
        /// together by the persistent thread.
        /// </summary>
        private volatile bool _persistentBusy;
        private volatile bool _connectionReady;
        private volatile bool _connectionFailed;  // True when connection has failed and needs retry
        private volatile bool _retryConnectionOnNextSend;  // True when next SendCommandAsync should retry connection
        /// <summary>
        /// This guard means only one sender triggers reconnection after a failure. Later senders
        /// wait for that attempt.
        /// </summary>
        private volatile bool _retryInProgress;  // True when a retry is currently in progress - prevents duplicate retries
        private string _connectionError;
        private int _lastErrorCode;
        
        // Pending command data
        private Notification _pendingNotification;
        /// <summary>
        /// Together with _pendingNotification, these fields form one command slot. SendCommandAsync
        /// fills it under _lock, and the thread clears it under _lock.
        /// </summary>
        private CancellationToken _pendingToken;
        private int _pendingTimeoutMs;
        private TaskCompletionSource<ConnectionResult> _pendingTcs;
        
        // Signaling
        private AutoResetEvent _workEvent;
        /// <summary>
        /// Auto-reset: each Set releases one wait, then the event clears itself.
        /// </summary>
        private AutoResetEvent _retryEvent;  // Event to signal connection retry
        /// <summary>
        /// Manual-reset: once set by success, failure or Close, it stays set until it is reset
        /// explicitly.
        /// </summary>
        private ManualResetEvent _connectionReadyEvent;
        
        // Stored connection details for reuse
        public ConnectionDetails _persistentDetails;

        // ======================================================================
        // Private Functionality
        // ======================================================================

        /// <summary>
        /// Logging with timestamp
        /// </summary>
        private static void LogWithTimestamp(string message)
        {
            // Debug.WriteLine is compiled only in builds that define DEBUG. The console line,
            // using local time, is written only when ClientBrokerSettings.enableConsoleOutput is nonzero.
            System.Diagnostics.Debug.WriteLine("ClientBroker: " + message);
            if (ClientBrokerSettings.enableConsoleOutput != 0)
            {
                DateTime now = DateTime.Now;
                Console.WriteLine("[{0:yyyy-MM-dd HH:mm:ss}] {1}", now, message);
            }
        }

        /// <summary>
        /// Safe disposal of NotificationBaseWrapper with exception handling
        /// </summary>
        private void SafeDisposeConnection(NotificationBaseWrapper connection, bool unregisterCallback)
        {
            if (connection == null)
                return;

            try
            {
                // Attempt to unregister callback first (optional)
                if (unregisterCallback && _compositeCallback != null)
                {
                    try
                    {
                        // Unregistering is attempted before Stop. A failure here is logged and
                        // does not stop the Stop and Dispose that follow.
                        connection.UnregisterNotificationCallbackResult(_compositeCallback);
                    }
                    catch (Exception ex)
                    {
                        LogWithTimestamp(string.Format("[SafeDisposeConnection] Error unregistering callback: {0}", ex.Message));
                        // Continue with disposal even if unregister fails
                    }
                }

                // Stop the connection first
                connection.Stop();

                // Dispose the connection - native code will handle cleanup
                connection.Dispose();
                connection = null;

                // Force garbage collection to clean up native resources
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true); // Second pass

                // Small delay to allow background cleanup
                Thread.Sleep(250);
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so the loop that calls this always
                // continues.
                LogWithTimestamp(string.Format("[SafeDisposeConnection] Exception: {0}", ex.Message));
            }
        }

        // ======================================================================
        // Callback Handling
        // ======================================================================

        /// <summary>
        /// Composite callback handler - processes internal logic and calls application callback
        /// This ensures StopAppExtension detection and thread signaling
        /// always happen regardless of whether application registers a callback.
        /// Returns the result from application callback if registered, otherwise returns success.
        /// </summary>
        private Result CompositeCallbackHandler(Notification notification)
        {
            // Every path assigns a result, and no exception from either handler reaches the
            // wrapper.
            Result result = null;
            
            // Step 1: Internal callback processing (always happens)
            // Process StopAppExtension detection and other internal handling
            try
            {
                // The internal handler runs first, so the StopAppExtension flags and events are
                // set even if the application callback then throws.
                InternalCallbackHandler(notification);
            }
            catch (Exception ex)
            {
                LogWithTimestamp(string.Format("[CompositeCallback] WARNING: InternalCallbackHandler threw exception: {0}", ex.Message));
                // Don't let internal callback exceptions break the composite callback
            }
            
            // Step 2: Call application callback if registered
            if (_applicationCallback != null)
            {
                try
                {
                    result = _applicationCallback(notification);
                }
                catch (Exception ex) // Application callback itself threw exception
                {
                    // An exception from the application callback is turned into a failed Result
                    // with error code 100, so it does not reach the wrapper.
                    LogWithTimestamp(string.Format("[CompositeCallback] ERROR: Application callback threw exception: {0}", ex.Message));
                    result = new Result();
                    result.isSuccess = false;
                    result.cppCliMessage.errorCode.errorCode = 100;
                    result.cppCliMessage.errorCode.errorMessage = string.Format("Application callback exception: {0}", ex.Message);
                    result.cppCliMessage.errorCode.errorSource = "NotificationConnectionManager";
                }
            }
            else
            {
                // No application callback registered - return success by default
                result = new Result();
                result.isSuccess = true;
            }
            
            return result;
        }

        /// <summary>
        /// Internal callback handler - processes SDK internal communications and notifications,
        /// separate from application-specific callbacks.
        /// 
        /// This internal handler is responsible for:
        /// - Processing StopAppExtension command (marks connection for retry)
        /// 
        /// IMPORTANT: This does NOT call the application callback - that is handled separately
        /// by the composite callback wrapper in CompositeCallbackHandler.
        /// </summary>
        private void InternalCallbackHandler(Notification notification)
        {
            if (notification == null)
            {
                return;
            }

            // Check if this is a StopAppExtension command - if so, initiate reconnection
            // This handles server-initiated shutdown that disconnects our connections
            if (notification.command != null && string.Equals(notification.command, "StopAppExtension", StringComparison.OrdinalIgnoreCase))
            {
                LogWithTimestamp("[InternalCallbackHandler] Received StopAppExtension command - initiating reconnection...");
                try
                {
                    lock (_stateLock)
                    {
                        // Mark connection as dead - will trigger retry on next send
                        _connectionReady = false;
                        _connectionFailed = true;
                        _retryConnectionOnNextSend = true;
                        // _retryInProgress is cleared so that a sender can start the next retry.
                        // _retryEvent is also set below, so reconnection can begin without a
                        // sender.
                        _retryInProgress = false;
                        _connectionError = "Server sent StopAppExtension command";
                        // Senders that find the connection failed receive this code.
                        _lastErrorCode = (int)SdkError.Uninitialized;
                        
                        // Reset connection ready event so it can be set again after reconnection
                        if (_connectionReadyEvent != null)
                        {
                            _connectionReadyEvent.Reset();
                        }
                    }
                    
                    // Signal work event to wake up persistent thread if it's waiting for commands
                    // This ensures the persistent thread can detect the retry flag and attempt reconnection
                    if (_workEvent != null)
                    {
                        // This wakes the command loop from its wait so it can see the retry flag
                        // and leave.
                        _workEvent.Set();
                    }
                    
                    // Signal retry event to trigger immediate connection retry
                    // This ensures reconnection happens immediately without waiting for next command
                    if (_retryEvent != null)
                    {
                        LogWithTimestamp("[InternalCallbackHandler] Signaling retry event for immediate reconnection...");
                        _retryEvent.Set();
                    }
                }
                catch (Exception ex)
                {
                    LogWithTimestamp(string.Format("[InternalCallbackHandler] ERROR processing StopAppExtension: {0}", ex.Message));
                }
            }
        }

        // ======================================================================
        // Persistent Connection Management
        // ======================================================================

        /// <summary>
        /// Background thread that manages a persistent connection
        /// Continuously reconnects if connection is lost and processes queued commands
        /// Implements automatic retry on connection failure (up to Retry Connection Max Retries)
        /// </summary>
        private void PersistentThreadLoop()
        {
            LogWithTimestamp("[PersistentThreadLoop] Thread STARTED");

            while (!_disposed)
            {
                // Check if we need to retry connection on next send
                bool shouldRetryConnection = false;
                lock (_stateLock)
                {
                    // When this flag is set, the thread blocks on _retryEvent and does not
                    // reconnect on its own. SendCommandAsync, the StopAppExtension handler and
                    // Close are the only places that set _retryEvent.
                    shouldRetryConnection = _retryConnectionOnNextSend;
                }

                // If retry flag is set, wait for new command to trigger reconnection
                if (shouldRetryConnection)
                {
                    // Wait for a new command to signal us (from SendCommandAsync)
                    // This prevents continuous reconnection attempts when the pipe is broken
                    _retryEvent.WaitOne();
                    
                    // Close sets _retryEvent after setting _disposed, so this check is how a
                    // thread parked in the wait above exits.
                    if (_disposed)
                        break;
                    
                    // Clear the flag - we're now responding to a command
                    lock (_stateLock)
                    {
                        // _retryInProgress is left as SendCommandAsync set it. Senders keep
                        // waiting until the attempt loop below clears it on success or on final
                        // failure.
                        _retryConnectionOnNextSend = false;
                        _connectionFailed = false;
                        _connectionReady = false;
                    }
                }

                // CRITICAL: Dispose old connection before creating new one
                // This ensures we don't have multiple connections or duplicate Start() calls on same connection
                if (_persistentConnection != null)
                {
                    LogWithTimestamp("[PersistentThreadLoop] Cleaning up old connection before retry...");
                    var oldConnection = _persistentConnection;
                    _persistentConnection = null;
                    // This connection may have had the composite callback registered, so it is
                    // unregistered before Stop and Dispose.
                    SafeDisposeConnection(oldConnection, true);
                    oldConnection = null;
                    LogWithTimestamp("[PersistentThreadLoop] Old connection cleanup complete");
                }

                // Connection lost or not initialized - retry using Retry Connection settings
                const int maxRetries = 30; // Retry Connection Max Retries
                const int retryDelayMs = 2000; // Retry Connection Retry Delay

                SdkError connectionResult = SdkError.GeneralError;

                // Worst case is 30 Start calls with a 2000 ms pause between them: 29 × 2000 =
                // 58000 ms of sleep plus the time spent in Start. That is close to the 60000 ms
                // that SendCommandAsync waits for a connection.
                for (int retry = 0; retry < maxRetries && !_disposed; retry++)
                {
                    LogWithTimestamp(string.Format("[PersistentThreadLoop] Connection attempt {0}/{1}...", retry + 1, maxRetries));
                    
                    // Defensive cleanup check before creating new connection
                    if (_persistentConnection != null)
                    {
                        LogWithTimestamp("[PersistentThreadLoop] Disposing connection from previous failed attempt...");
                        var connToDispose = _persistentConnection;
                        _persistentConnection = null;
                        // The callback is only registered after a successful Start, so connections
                        // from failed attempts are disposed without unregistering.
                        SafeDisposeConnection(connToDispose, false);
                        connToDispose = null;
                    }
                    
                    // Force garbage collection before creating new connection
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                    GC.WaitForPendingFinalizers();
                    
                    _persistentConnection = new NotificationBaseWrapper("Client");
                    // Start the connection
                    connectionResult = _persistentConnection.Start(_persistentDetails);

                    LogWithTimestamp(string.Format("[PersistentThreadLoop] Start() returned {0} ", (int)connectionResult));

                    if (connectionResult == SdkError.Success)
                    {
                        LogWithTimestamp("[PersistentThreadLoop] Connection SUCCESS!");
                        lock (_stateLock)
                        {
                            _connectionReady = true;
                            _connectionFailed = false;
                            _retryInProgress = false;  // Clear retry flag - connection succeeded
                            _lastErrorCode = 0;
                            _connectionError = null;
                        }

                        // Signal thread that connection is ready
                        _connectionReadyEvent.Set();

                        // Register persistent callback
                        try
                        {
                            // The same composite callback is registered on every new connection.
                            // It is unregistered by SafeDisposeConnection when the connection is
                            // torn down with unregisterCallback set.
                            _persistentConnection.RegisterNotificationCallbackResult(_compositeCallback);
                        }
                        catch (Exception callbackEx)
                        {
                            LogWithTimestamp(string.Format("[PersistentThreadLoop] WARNING: Failed to register callback: {0}", callbackEx.Message));
                        }

                        break;
                    }

                    // There is no pause after the last attempt, so the failure is reported as soon
                    // as it happens.
                    if (retry < maxRetries - 1 && !_disposed)
                    {
                        System.Threading.Thread.Sleep(retryDelayMs);
                    }
                    else if (retry >= maxRetries - 1)
                    {
                        // Last attempt failed
                        LogWithTimestamp(string.Format("[PersistentThreadLoop] All {0} attempts FAILED, error code: {1}", maxRetries, (int)connectionResult));
                    }
                }

                // Disposal during the attempts is handled like a failure. The continue below
                // returns to the while check, which then ends the loop.
                if (connectionResult != SdkError.Success || _disposed)
                {
                    // These flags make the next send wait for a fresh retry. The ready event is
                    // set next so that current waiters wake and read the failure instead of
                    // running out their timeout.
                    lock (_stateLock)
                    {
                        // Set retry flag so next SendCommandAsync will try again
                        _retryConnectionOnNextSend = true;
                        _connectionFailed = true;
                        _retryInProgress = false;  // Clear retry flag - retry has completed
                        _lastErrorCode = (int)connectionResult;
                        _connectionError = string.Format("Failed to establish connection after {0} attempts. Last error code: {1}", maxRetries, (int)connectionResult);
                    }

                    // Signal thread that connection failed (wake up anyone waiting)
                    _connectionReadyEvent.Set();

                    // CRITICAL: Dispose the failed connection and free memory
                    if (_persistentConnection != null)
                    {
                        LogWithTimestamp("[PersistentThreadLoop] Disposing connection after all retries failed...");
                        var failedConn = _persistentConnection;
                        _persistentConnection = null;
                        SafeDisposeConnection(failedConn, false);
                        failedConn = null;
                        
                        LogWithTimestamp("[PersistentThreadLoop] Failed connection disposed successfully");
                    }

                    // Back at the top, _retryConnectionOnNextSend is true, so the thread parks on
                    // _retryEvent rather than starting another 30 attempts.
                    continue;
                }

                // Connection is ready - process commands until connection fails
                bool connectionActive = true;
                while (!_disposed && connectionActive)
                {
                    bool ready = false;
                    lock (_stateLock)
                    {
                        ready = _connectionReady;
                    }

                    // The ready flag is cleared by the StopAppExtension handler or by an
                    // Uninitialized response. Breaking here sends the thread through teardown and
                    // reconnection.
                    if (!ready)
                        break;

                    // Wait for command
                    _workEvent.WaitOne();

                    if (_disposed)
                        break;

                    // Check if reconnection is needed after waking up
                    bool needsReconnection = false;
                    lock (_stateLock)
                    {
                        needsReconnection = _retryConnectionOnNextSend;
                    }

                    // After StopAppExtension this break leads to the outer loop, which disposes
                    // the connection and waits on _retryEvent. The handler has already set that
                    // auto-reset event, so the wait returns at once and reconnection starts
                    // without needing a new command. A command already queued fails as a send
                    // on the dead connection would, and its slot reopens.
                    if (needsReconnection)
                    {
                        lock (_lock)
                        {
                            _pendingTcs?.TrySetResult(new ConnectionResult(false, (int)SdkError.Uninitialized, string.Format("Connection failed: {0}", _connectionError)));
                            _persistentBusy = false;
                            _pendingTcs = null;
                            _pendingNotification = null;
                        }
                        break;
                    }

                    // Get pending command
                    TaskCompletionSource<ConnectionResult> localTcs = null;
                    Notification localNotification = null;
                    CancellationToken localToken = new CancellationToken();
                    // This default is always overwritten from the slot below. It only matches the
                    // 60000 ms default used by SendCommandAsync.
                    int localTimeoutMs = 60000;

                    // The slot is copied under _lock so that it is read as one consistent set with
                    // what SendCommandAsync wrote.
                    lock (_lock)
                    {
                        localTcs = _pendingTcs;
                        localNotification = _pendingNotification;
                        localToken = _pendingToken;
                        localTimeoutMs = _pendingTimeoutMs;
                    }

                    // The work event is also set by Close and by the StopAppExtension handler, so
                    // a wakeup does not always mean a command is waiting.
                    if (localTcs == null)
                        continue;

                    LogWithTimestamp(string.Format("[PersistentThreadLoop] Processing command (timeout={0}ms)...", localTimeoutMs));

                    // Execute synchronous SendAndWait (this blocks the background thread, not the caller)
                    try
                    {
                        // Cancellation is only checked here. Once SendAndWait has started, only
                        // localTimeoutMs bounds it.
                        if (localToken.IsCancellationRequested)
                        {
                            LogWithTimestamp("[PersistentThreadLoop] Command CANCELLED");
                            ConnectionResult cancelResult = new ConnectionResult(false, -1, "Operation was cancelled");
                            localTcs.TrySetResult(cancelResult);
                        }
                        else
                        {
                            // SendAndWait on persistent connection
                            // Pass the per-request timeout to SendAndWait
                            Result sendResult = _persistentConnection.SendAndWait(localNotification, localTimeoutMs);

                            LogWithTimestamp(string.Format("[PersistentThreadLoop] SendAndWait completed - Result={0}", sendResult != null ? "success" : "null"));

                            if (sendResult != null)
                            {
                                ConnectionResult successResult = new ConnectionResult(sendResult);
                                
                                // Check if response has Uninitialized error (server connection lost)
                                // This can happen if server stopped but client didn't detect it via callback
                                if (sendResult.cppCliMessage.errorCode.errorCode == (int)SdkError.Uninitialized)
                                {
                                    LogWithTimestamp("[PersistentThreadLoop] Detected SdkError::Uninitialized - server has stopped. Marking connection for retry...");
                                    lock (_stateLock)
                                    {
                                        _connectionReady = false;
                                        _connectionFailed = true;
                                        _retryConnectionOnNextSend = true;
                                        _connectionError = "Server connection was uninitialized (server stopped)";
                                        _lastErrorCode = (int)SdkError.Uninitialized;
                                    }
                                    successResult.ErrorMessage = string.Format("{0}. Connection will be retried on next send.", _connectionError);
                                    LogWithTimestamp("[PersistentThreadLoop] Connection marked for retry due to Uninitialized error");
                                }
                                
                                localTcs.TrySetResult(successResult);
                            }
                            else
                            {
                                LogWithTimestamp("[PersistentThreadLoop] SendAndWait returned NULL");
                                ConnectionResult nullResult = new ConnectionResult(false, -1, "SendAndWait returned null");
                                localTcs.TrySetResult(nullResult);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWithTimestamp(string.Format("[PersistentThreadLoop] EXCEPTION during SendAndWait: {0}", ex.Message));
                        ConnectionResult exResult = new ConnectionResult(false, -1, 
                            string.Format("Exception during SendAndWait: {0}", ex.Message));
                        localTcs.TrySetResult(exResult);
                    }
                    finally
                    {
                        // Cleanup pending command
                        lock (_lock)
                        {
                            // Clearing _persistentBusy and _pendingTcs together reopens the single
                            // command slot that SendCommandAsync checks. This runs on every
                            // outcome, including exceptions. The timeout and token go back to the
                            // same defaults used by SendCommandAsync.
                            _persistentBusy = false;
                            _pendingTcs = null;
                            _pendingNotification = null;
                            _pendingTimeoutMs = 60000;
                            _pendingToken = new CancellationToken();
                        }

                        // Force garbage collection after each round-trip to clean up native objects
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                        GC.WaitForPendingFinalizers();
                    }
                }

                // Clean up the connection before reconnecting
                if (_persistentConnection != null && !_disposed)
                {
                    LogWithTimestamp("[PersistentThreadLoop] Cleaning up connection before retry...");
                    var connToRetry = _persistentConnection;
                    _persistentConnection = null;
                    SafeDisposeConnection(connToRetry, true);
                    connToRetry = null;
                }
            }

            // Final cleanup on thread exit
            if (_persistentConnection != null)
            {
                LogWithTimestamp("[PersistentThreadLoop] Final cleanup on thread exit...");
                var finalConn = _persistentConnection;
                _persistentConnection = null;
                SafeDisposeConnection(finalConn, true);
                finalConn = null;
            }

            LogWithTimestamp("[PersistentThreadLoop] Thread EXITING");
        }

        // ======================================================================
        // Private Static Functions
        // ======================================================================

        // Get the current process elevation
        private static Elevation GetCurrentProcessElevation()
        {
            System.Security.Principal.WindowsPrincipal principal = null;
            System.Security.Principal.WindowsIdentity identity = null;

            identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            principal = new System.Security.Principal.WindowsPrincipal(identity);

            // Under UAC, an unelevated token from an administrator account does not report the
            // Administrators role, so it yields Elevation.User.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? 
                Elevation.Elevated : Elevation.User;
        }

        private static string ExecutableName
        {
            get
            {
                // For example, Tool.exe becomes Tool.
                return System.IO.Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
        }

        // private property for the executable version from the FileVersion in the exe metadata
        private static string ExecutableVersion
        {
            get
            {
                // Get the current process file version from the file version info
                try
                {
                    string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName).FileVersion;
                    // A missing FileVersion or any lookup exception yields 0.0.0.0.
                    return version != null ? version : "0.0.0.0";
                }
                catch (Exception)
                {
                    return "0.0.0.0";
                }
            }
        }
 
        // ======================================================================
        // Public Functions
        // ======================================================================

        // Wait for connection to be ready (with timeout using event signaling)
        // Returns true if connected, false if timeout or error
        // Uses AutoResetEvent/ManualResetEvent signaling instead of polling
        // Returns immediately if connection has permanently failed (no retry needed)
        private bool WaitForConnectionReady(int timeoutMs, CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                LogWithTimestamp("[WaitForConnectionReady] Already disposed");
                return false;
            }

            // Check cancellation BEFORE waiting
            if (cancellationToken.IsCancellationRequested)
            {
                LogWithTimestamp("[WaitForConnectionReady] Operation cancelled before wait");
                return false;
            }

            // CHECK PERMANENT FAILURE FIRST (before checking Ready flag)
            bool ready = false;
            bool failed = false;
            bool retryInProgress = false;
            
            lock (_stateLock)
            {
                ready = _connectionReady;
                failed = _connectionFailed;
                retryInProgress = _retryInProgress;
            }

            // Ready is checked before failure, so a live connection is returned at once.
            if (ready)
            {
                return true;  // Already connected
            }

            // If connection failed AND no retry in progress, return immediately - no point waiting
            if (failed && !retryInProgress)
            {
                return false;
            }

            // Use event-driven waiting to avoid busy-polling
            // Wait up to timeoutMs for connection to be ready or fail
            const int notificationInterval = 1000;  // MILLISECONDS - Retry notification for development
            
            int elapsed = 0;
            while (elapsed < timeoutMs)
            {
                if (_disposed)
                {
                    LogWithTimestamp("[WaitForConnectionReady] Disposed during wait");
                    return false;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    LogWithTimestamp("[WaitForConnectionReady] Operation cancelled during wait");
                    return false;
                }

                // Wait for connection event with timeout for next retry notification
                int waitTime = Math.Min(notificationInterval, timeoutMs - elapsed);
                bool signaled = _connectionReadyEvent.WaitOne(waitTime);
                
                // Success, final failure and Close all set this event, so the flags decide the
                // outcome. Only a ready, non-failed state counts as connected, and the method does
                // not wait again.
                if (signaled)
                {
                    // Connection event was signaled (could be ready or failed)
                    if (_disposed)
                    {
                        LogWithTimestamp("[WaitForConnectionReady] Disposed after signal");
                        return false;
                    }

                    lock (_stateLock)
                    {
                        ready = _connectionReady;
                        failed = _connectionFailed;
                    }

                    // Connected only if ready and not failed
                    return ready && !failed;
                }

                elapsed += waitTime;
            }

            // Timeout reached
            LogWithTimestamp("[WaitForConnectionReady] TIMEOUT - returning false");
            return false;
        }

        // Initialize the notification manager
        // Shared initialization logic used by all public constructors
        private void InitializeManager(NotificationBaseWrapper.NotificationResultCallback notificationCallback, ref Elevation? elevationOverride, string extensionId, string extensionName, string extensionVersion)
        {
            // Store the callbacks
            _applicationCallback = notificationCallback;
            // The composite callback is created once and reused for every connection.
            // Unregistering relies on passing this same delegate instance.
            _compositeCallback = CompositeCallbackHandler;

            _persistentDetails = new ConnectionDetails();
            _persistentDetails.method = ConnectionMethod.AFUnix;
            _persistentDetails.type = ExtensionType.App;

            // Determine elevation: use override if provided, otherwise detect from process
            _persistentDetails.elevation = elevationOverride.HasValue ? 
                elevationOverride.Value : GetCurrentProcessElevation();

            _persistentDetails.name = "";
            // Null or empty identity values fall back to the executable's name and file version.
            _persistentDetails.extensionId = string.IsNullOrEmpty(extensionId) ? ExecutableName : extensionId;
            _persistentDetails.extensionName = string.IsNullOrEmpty(extensionName) ? ExecutableName : extensionName;
            _persistentDetails.extensionVersion = string.IsNullOrEmpty(extensionVersion) ? ExecutableVersion : extensionVersion;

            // Initialize synchronization objects
            _lock = new object();
            _stateLock = new object();
            _disposed = false;
            _persistentBusy = false;
            _connectionReady = false;
            _connectionFailed = false;
            _retryConnectionOnNextSend = false;
            _retryInProgress = false;
            _connectionError = null;
            _lastErrorCode = 0;

            // All events and locks are created before the thread starts, because the loop uses
            // them right away.
            _workEvent = new AutoResetEvent(false);
            _retryEvent = new AutoResetEvent(false);
            _connectionReadyEvent = new ManualResetEvent(false);

            // Start the persistent background thread
            _persistentThread = new Thread(PersistentThreadLoop);
            // A background thread does not keep the process alive on exit.
            _persistentThread.IsBackground = true;
            _persistentThread.Start();
        }

        /// <summary>
        /// Creates a NotificationConnectionManager with explicit elevation override
        /// Extension ID and name will default to executable name
        /// </summary>
        public NotificationConnectionManager(NotificationBaseWrapper.NotificationResultCallback notificationCallback, Elevation elevationOverride)
        {
            // Delegate to shared initialization
            Elevation? elevation = elevationOverride;
            // A non-nullable elevation is wrapped so that the shared path always takes the
            // override.
            InitializeManager(notificationCallback, ref elevation, null, null, null);
        }

        /// <summary>
        /// Creates a NotificationConnectionManager with auto-detected elevation (admin or user)
        /// Extension ID and name will default to executable name
        /// </summary>
        public NotificationConnectionManager(NotificationBaseWrapper.NotificationResultCallback notificationCallback)
        {
            // Delegate to shared initialization with null elevation (auto-detect)
            Elevation? elevation = null;
            // Null tells InitializeManager to detect elevation from the process.
            InitializeManager(notificationCallback, ref elevation, null, null, null);
        }

        /// <summary>
        /// Creates a NotificationConnectionManager with explicit elevation and extension identification
        /// </summary>
        public NotificationConnectionManager(
            NotificationBaseWrapper.NotificationResultCallback notificationCallback, 
            ref Elevation? elevationOverride,
            string extensionId,
            string extensionName,
            string extensionVersion)
        {
            // Delegate to shared initialization
            InitializeManager(notificationCallback, ref elevationOverride, extensionId, extensionName, extensionVersion);
        }

        // Async wrapper for SendCommand that uses persistent connection with queuing

        /// <summary>
        /// Sends a command with async/await pattern using persistent connection
        /// Automatically handles sequential queuing - busy-wait only for background task while main thread awaits
        /// </summary>
        public Task<Result> SendCommandAsync(Notification notification)
        {
            return SendCommandAsync(notification, CancellationToken.None, 60000);  // Default 60 second timeout
        }

        /// <summary>
        /// Sends a command with explicit timeout
        /// </summary>
        public Task<Result> SendCommandAsync(Notification notification, int timeoutMs)
        {
            return SendCommandAsync(notification, CancellationToken.None, timeoutMs);
        }

        /// <summary>
        /// Sends a command with async/await pattern using cancellation token (default 60 second timeout)
        /// </summary>
        public Task<Result> SendCommandAsync(Notification notification, CancellationToken cancellationToken)
        {
            return SendCommandAsync(notification, cancellationToken, 60000);
        }

        /// <summary>
        /// Sends a command with async/await pattern using cancellation token and provided timeout
        /// </summary>
        public Task<Result> SendCommandAsync(Notification notification, CancellationToken cancellationToken, int timeoutMs)
        {
            // A disposed manager returns a completed task holding an error result instead of
            // throwing.
            if (_disposed)
            {
                LogWithTimestamp("[SendCommandAsync] DISPOSED - returning error");
                Result result = new Result();
                result.isSuccess = false;
                result.cppCliMessage.errorCode.errorCode = -1;
                result.cppCliMessage.errorCode.errorMessage = "NotificationConnectionManager is disposed";
                return Task.FromResult<Result>(result);
            }

            // Detect if previous connection died and signal reconnection to persistent thread
            bool willSignalRetry = false;
            lock (_stateLock)
            {
                // CRITICAL: Only trigger retry if we have genuinely lost the connection
                // Check for retry need even if persistent thread is busy (thread might be waiting for retry event)
                // GUARD: Only signal if there isn't already a retry in progress
                if (_retryConnectionOnNextSend && !_retryInProgress)
                {
                    willSignalRetry = true;
                    // This is set inside the same lock as the reset, so WaitForConnectionReady
                    // sees a retry in progress and waits instead of returning false at once on the
                    // stale failure flag.
                    _retryInProgress = true;  // Mark that a retry is now in progress
                    LogWithTimestamp("[SendCommandAsync] LOCK: Setting up connection retry - resetting event and signaling retry thread");
                    // Reset connection ready event so we wait for reconnection to complete
                    // This ensures commands queue up until the new connection is ready
                    _connectionReadyEvent.Reset();
                }
                else if (_retryInProgress)
                {
                    LogWithTimestamp("[SendCommandAsync] LOCK: Connection Retry already in progress, will wait for it");
                }
            }

            // Signal the persistent thread AFTER releasing _stateLock to avoid deadlock
            // Persistent thread may be waiting for this event
            if (willSignalRetry)
            {
                LogWithTimestamp("[SendCommandAsync] Signaling connection retry event...");
                _retryEvent.Set();
            }

            // Wait for connection to be ready with timeout BEFORE enqueueing command
            // This prevents wasting operations on a dead connection
            LogWithTimestamp(string.Format("[SendCommandAsync] Waiting for connection (Ready={0}, Failed={1}, RetryInProgress={2})...", 
                _connectionReady, _connectionFailed, _retryInProgress));
            
            // The connection wait is always 60000 ms, whatever timeoutMs is. With the defaults, a
            // call can take up to about 60 s to connect plus 60 s for SendAndWait.
            if (!WaitForConnectionReady(60000, cancellationToken))  // 60 second connection timeout
            {
                LogWithTimestamp("[SendCommandAsync] WaitForConnectionReady returned false");
                
                // Cancellation and disposal are reported before any connection failure.
                if (cancellationToken.IsCancellationRequested || _disposed)
                {
                    LogWithTimestamp("[SendCommandAsync] Operation cancelled during wait");
                    Result result = new Result();
                    result.isSuccess = false;
                    result.cppCliMessage.errorCode.errorCode = -1;
                    result.cppCliMessage.errorCode.errorMessage = "Operation was cancelled while waiting for connection";
                    return Task.FromResult<Result>(result);
                }
                
                // CRITICAL: Check for permanent failure FIRST (before timeout)
                // If connection failed permanently (no retry in progress), we should get the serious error code immediately
                bool connectionFailed = false;
                string errorMessage = null;
                int errorCode = 0;
                
                lock (_stateLock)
                {
                    connectionFailed = _connectionFailed;
                    errorMessage = _connectionError;
                    errorCode = _lastErrorCode;
                }
                
                // errorCode is the last Start result after the attempts run out, or Uninitialized
                // after a StopAppExtension or an Uninitialized response.
                if (connectionFailed)
                {
                    // Connection has permanently failed - return the actual error code
                    LogWithTimestamp(string.Format("[SendCommandAsync] CONNECTION FAILED - Error: {0}", errorMessage));
                    Result result = new Result();
                    result.isSuccess = false;
                    result.cppCliMessage.errorCode.errorCode = errorCode;
                    result.cppCliMessage.errorCode.errorMessage = 
                        string.Format("Connection failed: {0}", errorMessage != null ? errorMessage : "Unknown error");
                    return Task.FromResult<Result>(result);
                }
                else
                {
                    // Genuine timeout - connection still pending or being retried
                    LogWithTimestamp("[SendCommandAsync] TIMEOUT waiting for connection (60 seconds)");
                    Result result = new Result();
                    result.isSuccess = false;
                    result.cppCliMessage.errorCode.errorCode = -1;
                    result.cppCliMessage.errorCode.errorMessage = 
                        "Timeout waiting for connection to be established (60 seconds)";
                    return Task.FromResult<Result>(result);
                }
            }

            // Try to enqueue command for persistent thread
            Task<Result> persistentTask = null;
            lock (_lock)
            {
                // There is only one pending slot. A second caller that arrives while a command is
                // in flight gets its own temporary connection below.
                if (!_persistentBusy && _pendingTcs == null)
                {
                    _persistentBusy = true;
                    _pendingNotification = notification;
                    _pendingToken = cancellationToken;
                    _pendingTimeoutMs = timeoutMs;

                    // Create task to wait for completion
                    _pendingTcs = new TaskCompletionSource<ConnectionResult>();

                    // Signal persistent thread to process this command
                    _workEvent.Set();

                    // Convert TaskCompletionSource to Task<Result>
                    persistentTask = _pendingTcs.Task.ContinueWith(
                        ConnectionResultConverter.Convert);
                }
                else
                {
                    LogWithTimestamp(string.Format("[SendCommandAsync] LOCK: Connection is BUSY - Busy={0}, PendingTcs={1}", _persistentBusy, _pendingTcs != null));
                }
            }

            if (persistentTask != null)
            {
                return persistentTask;
            }

            // Fallback: Connection is busy, process with temporary blocking connection
            // This maintains backward compatibility while persistent connection is busy
            LogWithTimestamp("[SendCommandAsync] Persistent busy - using temporary connection");
            
            // The temporary path starts a new connection for this one command, with no retries. It
            // runs only after the persistent connection has been reported ready above.
            var bgTask = new BackgroundConnectionTask(this, notification, cancellationToken, timeoutMs);
            Func<Result> bgFunc = bgTask.ExecuteAndConvert;
            // Task.Run moves the blocking Start and SendAndWait calls onto a thread-pool thread.
            return Task.Run(bgFunc);
        }

        /// <summary>
        /// Nested class to handle background connection task
        /// </summary>
        private class BackgroundConnectionTask
        {
            private NotificationConnectionManager _manager;
            private Notification _notification;
            private CancellationToken _cancellationToken;
            private int _timeoutMs;

            public BackgroundConnectionTask(NotificationConnectionManager manager, Notification notification, CancellationToken cancellationToken, int timeoutMs)
            {
                _manager = manager;
                _notification = notification;
                _cancellationToken = cancellationToken;
                _timeoutMs = timeoutMs;
            }

            public ConnectionResult Execute()
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    return new ConnectionResult(false, -1, "Operation was cancelled");
                }

                NotificationBaseWrapper connection = null;
                try
                {
                    connection = new NotificationBaseWrapper("Client");
                    var details = new ConnectionDetails();
                    details.method = ConnectionMethod.AFUnix;
                    details.type = ExtensionType.App;
                    // Identity is copied from _persistentDetails each time this runs. After Close
                    // sets that to null, the exception raised here is returned as an error result
                    // by the catch below.
                    details.elevation = _manager._persistentDetails.elevation;
                    details.name = "";
                    details.extensionId = _manager._persistentDetails.extensionId;
                    details.extensionName = _manager._persistentDetails.extensionName;
                    details.extensionVersion = _manager._persistentDetails.extensionVersion;

                    LogWithTimestamp("[CompositeCallback] WARNING: Execute..Using temp SDK instance ");
                    var startResult = connection.Start(details);
                    if (startResult != SdkError.Success)
                    {
                        return new ConnectionResult(false, (int)startResult, 
                            string.Format("Failed to start temporary connection. Error code: {0}", (int)startResult));
                    }

                    // Cancellation is checked again after Start, which may block, and before
                    // sending.
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        return new ConnectionResult(false, -1, "Operation was cancelled");
                    }

                    var sendResult = connection.SendAndWait(_notification, _timeoutMs);
                    if (sendResult == null)
                    {
                        return new ConnectionResult(false, -1, "SendAndWait returned null");
                    }

                    return new ConnectionResult(sendResult);
                }
                catch (Exception ex)
                {
                    return new ConnectionResult(false, -1, string.Format("Exception in temporary connection: {0}", ex.Message));
                }
                finally
                {
                    // Clean up temporary connection
                    if (connection != null)
                    {
                        // Stop and Dispose run on every exit path once the wrapper exists,
                        // including when Start fails.
                        try
                        {
                            connection.Stop();
                            connection.Dispose();
                        }
                        catch (Exception ex)
                        {
                            LogWithTimestamp(string.Format("NotificationConnectionManager: Error stopping temporary connection: {0}", ex.Message));
                        }
                    }
                }
            }

            public Result ExecuteAndConvert()
            {
                var connectionResult = Execute();
                // Success requires both IsSuccess and a non-null Data. Anything else is rebuilt as
                // a failed Result from ErrorCode and ErrorMessage.
                if (connectionResult.IsSuccess && connectionResult.Data != null)
                {
                    return connectionResult.Data;
                }
                else
                {
                    Result errorResult = new Result();
                    errorResult.isSuccess = false;
                    errorResult.cppCliMessage.errorCode.errorCode = connectionResult.ErrorCode;
                    errorResult.cppCliMessage.errorCode.errorMessage = connectionResult.ErrorMessage;
                    return errorResult;
                }
            }
        }

        /// <summary>
        /// Helper class to convert internal ConnectionResult to public Result type
        /// Used in task continuation to properly convert nested ConnectionResult to exposed Result object
        /// </summary>
        private class ConnectionResultConverter
        {
            public static Result Convert(Task<ConnectionResult> task)
            {
                // In the code shown, the source task is completed only through TrySetResult, so
                // reading Result here does not throw.
                var internalResult = task.Result;
                if (internalResult.IsSuccess && internalResult.Data != null)
                {
                    return internalResult.Data;
                }
                else
                {
                    Result errorResult = new Result();
                    errorResult.isSuccess = false;
                    errorResult.cppCliMessage.errorCode.errorCode = internalResult.ErrorCode;
                    errorResult.cppCliMessage.errorCode.errorMessage = internalResult.ErrorMessage;
                    return errorResult;
                }
            }
        }

        // Close (cleanup) - must be called if using Initialize without Dispose
        public void Close()
        {
            // A second Close, including the one reached from Dispose, returns here.
            if (_disposed)
                return;

            LogWithTimestamp("[Close] Starting cleanup...");

            // _disposed is set first so that every loop and wait rechecking it exits once the
            // events below wake it.
            _disposed = true;

            // IMPORTANT: Signal all events BEFORE waiting on thread to prevent deadlock
            // Thread may be waiting on these events and needs to be woken up to exit
            if (_connectionReadyEvent != null)
                _connectionReadyEvent.Set();
            if (_workEvent != null)
                _workEvent.Set();
            if (_retryEvent != null)
                _retryEvent.Set();

            // Wait for persistent background thread to exit (with safety timeout)
            if (_persistentThread != null && _persistentThread.IsAlive)
            {
                LogWithTimestamp("[Close] Waiting for worker thread to exit...");
                // After 10000 ms the join gives up, and the rest of Close runs either way, except
                // that the events, the connection and its details stay for the thread that still runs.
                if (!_persistentThread.Join(10000))  // 10 second timeout in milliseconds
                {
                    LogWithTimestamp("[Close] WARNING - persistent thread did not exit within timeout");
                }
                else
                {
                    LogWithTimestamp("[Close] Worker thread exited successfully");
                }
            }

            // Clear callback references
            _compositeCallback = null;
            // Callbacks are cleared only after the thread has exited or the join has timed out, so
            // the loop does not register a cleared callback while it is still running.
            _applicationCallback = null;

            // Dispose synchronization objects
            if (!_persistentThread.IsAlive)
            {
                if (_workEvent != null) { _workEvent.Dispose(); _workEvent = null; }
                if (_retryEvent != null) { _retryEvent.Dispose(); _retryEvent = null; }
                if (_connectionReadyEvent != null) { _connectionReadyEvent.Dispose(); _connectionReadyEvent = null; }
            }

            // Cleanup any remaining connection (should be null if thread cleaned up properly); a
            // thread that still runs cleans up its own when it exits.
            if (_persistentConnection != null && !_persistentThread.IsAlive)
            {
                LogWithTimestamp("[Close] Cleaning up remaining connection...");
                var connToCleanup = _persistentConnection;
                _persistentConnection = null;
                SafeDisposeConnection(connToCleanup, true);
                connToCleanup = null;
            }

            // A command still queued is answered, so its caller does not wait forever.
            _pendingTcs?.TrySetResult(new ConnectionResult(false, -1, "NotificationConnectionManager is disposed"));
            _pendingNotification = null;
            _pendingTcs = null;
            if (!_persistentThread.IsAlive) _persistentDetails = null;

            // Force garbage collection to ensure native resources are cleaned up
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true); // Second pass

            LogWithTimestamp("[Close] Cleanup complete");
        }

        // Destructor logic (explicit disposal)
        private void DestructorCleanup()
        {
            LogWithTimestamp("[~NotificationConnectionManager] Destructor called");
            FinalizerCleanup();
        }

        // Finalizer logic
        private void FinalizerCleanup()
        {
            LogWithTimestamp("[!NotificationConnectionManager] Finalizer called");
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                LogWithTimestamp(string.Format("[!NotificationConnectionManager] Exception during finalization: {0}", ex.Message));
            }
        }

        // IDisposable implementation
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both branches end in Close, which returns early if it has already run.
            if (disposing)
            {
                DestructorCleanup();
            }
            else
            {
                FinalizerCleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed only after cleanup has run.
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Keeps a SignalR hub connection to the portal's /signalr endpoint and turns calls from the server
 * into .NET events for the rest of the station app. ConnectAsync builds a fresh HubConnection and
 * wires the hub callbacks and connection-state handlers before starting it. It then registers the
 * station by ID and MAC, and the Notify methods report session start and stop back to the hub.
 * Every path shares the isConnected flag: outgoing calls are skipped while it is false, it is
 * cleared on close or reconnecting, and it is set on connect or reconnect. A closed connection
 * schedules a new ConnectAsync after five seconds, unless Disconnect has detached that handler
 * first.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;

namespace CloudStation
{
    public class CloudStationSignalRManager
    {
        /// <summary>
        /// Null before the first ConnectAsync and after Disconnect; replaced by a new instance on
        /// every connect attempt.
        /// </summary>
        private HubConnection? connection;
        private IHubProxy? hubProxy;
        private readonly string portalUrl;
        private readonly string stationId;
        private readonly string mac;
        /// <summary>
        /// Set true only after Start succeeds or on Reconnected. ConnectAsync returns early while
        /// it is true, and RegisterStationAsync and the Notify methods do nothing while it is
        /// false.
        /// </summary>
        private bool isConnected = false;
        
        /// <summary>
        /// Raised synchronously inside the hub callbacks wired in RegisterClientMethods.
        /// Null-conditional invocation means a command with no subscriber is only logged.
        /// </summary>
        public event EventHandler<RemoteSessionStartEventArgs>? RemoteSessionStartRequested;
        public event EventHandler<RemotePostpaidSessionStartEventArgs>? RemotePostpaidSessionStartRequested;
        public event EventHandler? RemoteSessionStopRequested;
        public event EventHandler? RemoteLockPCRequested;
        public event EventHandler? RemoteRebootPCRequested;
        public event EventHandler? RemoteShutdownPCRequested;
        public event EventHandler<RemotePauseSessionEventArgs>? RemotePauseSessionRequested;
        public event EventHandler<RemoteUnpauseSessionEventArgs>? RemoteUnpauseSessionRequested;
        public event EventHandler<RemoteIoTPowerEventArgs>? RemoteIoTPowerRequested;
        
        public CloudStationSignalRManager(string portalUrl, string stationId, string mac)
        {
            this.portalUrl = portalUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(portalUrl));
            this.stationId = stationId ?? throw new ArgumentNullException(nameof(stationId));
            this.mac = mac ?? "";
        }
        
        /// <summary>
        /// Returns true when already connected or when Start succeeds. A failed station
        /// registration does not change the result, because RegisterStationAsync catches its own
        /// errors. Any exception while building or starting the connection returns false with
        /// isConnected cleared.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                if (isConnected)
                {
                    Log("Already connected to SignalR");
                    return true;
                }
                
                Log($"Connecting to SignalR hub at {portalUrl}/signalr");
                
                // Each attempt throws away the previous connection, so the callbacks and state
                // handlers below are attached again to the new one.
                connection?.Dispose();
                connection = new HubConnection($"{portalUrl}/signalr");
                hubProxy = connection.CreateHubProxy("CloudStationHub");
                
                // Register client methods (what server can call)
                RegisterClientMethods();
                
                // Handle connection events
                connection.Closed += Connection_Closed;
                connection.Reconnecting += Connection_Reconnecting;
                connection.Reconnected += Connection_Reconnected;
                connection.Error += Connection_Error;
                
                // Start connection
                await connection.Start();
                // Must be set before RegisterStationAsync, which checks this flag and would
                // otherwise skip registration.
                isConnected = true;
                
                Log("SignalR connection established");
                
                // Register this station
                await RegisterStationAsync();
                
                return true;
            }
            catch (Exception ex)
            {
                Log($"SignalR connection failed: {ex.Message}");
                isConnected = false;
                return false;
            }
        }
        
        /// <summary>
        /// Each On call binds a method name the server invokes to a callback, so the strings must
        /// match the hub's names exactly. The typed handlers deserialize the payload into the data
        /// classes; the dynamic ones read fields by name at run time.
        /// </summary>
        private void RegisterClientMethods()
        {
            if (hubProxy == null) return;

            // Server can call this method to start a remote session (PREPAID)
            hubProxy.On<RemoteSessionData>("remoteStartSession", (data) =>
            {
                Log($"Received remote start session command for user: {data.Username}");

                RemoteSessionStartRequested?.Invoke(this, new RemoteSessionStartEventArgs
                {
                    UserId = data.UserId,
                    AccountId = data.AccountId,
                    Username = data.Username,
                    SessionId = data.SessionId,
                    TimeLeft = data.TimeLeft,
                    DailyTimeLeft = data.DailyTimeLeft,
                    EnableDailyTime = data.EnableDailyTime,
                    UnlimitedTime = data.UnlimitedTime
                });
            });

            // Server can call this method to start a remote POSTPAID session
            hubProxy.On<RemotePostpaidSessionData>("remoteStartPostpaidSession", (data) =>
            {
                // The "$" before {data.Cost} is a literal dollar sign in the message, followed by
                // the interpolated cost.
                Log($"Received remote start POSTPAID session command - Minutes: {data.Minutes}, Cost: ${data.Cost}, ChargeNow: {data.ChargeNow}, TimeLimitSeconds: {data.TimeLimitSeconds}");

                RemotePostpaidSessionStartRequested?.Invoke(this, new RemotePostpaidSessionStartEventArgs
                {
                    Minutes = data.Minutes,
                    Cost = data.Cost,
                    ChargeNow = data.ChargeNow,
                    SessionMode = data.SessionMode,
                    Timestamp = data.Timestamp,
                    SessionType = data.SessionType,
                    SessionModeInt = data.SessionModeInt,
                    TimeLimitSeconds = data.TimeLimitSeconds,
                    CostPerHour = data.CostPerHour
                });
            });

            // Server can call this method to stop the current session
            hubProxy.On("remoteStopSession", () =>
            {
                Log("Received remote stop session command");

                RemoteSessionStopRequested?.Invoke(this, EventArgs.Empty);
            });
            
            // Server can call this method to lock the PC
            hubProxy.On("remoteLockPC", () =>
            {
                Log("Received remote LOCK PC command");
                
                RemoteLockPCRequested?.Invoke(this, EventArgs.Empty);
            });
            
            // Server can call this method to reboot the PC
            hubProxy.On("remoteRebootPC", () =>
            {
                Log("Received remote REBOOT PC command");
                
                RemoteRebootPCRequested?.Invoke(this, EventArgs.Empty);
            });
            
            // Server can call this method to shutdown the PC
            hubProxy.On("remoteShutdownPC", () =>
            {
                Log("Received remote SHUTDOWN PC command");
                
                RemoteShutdownPCRequested?.Invoke(this, EventArgs.Empty);
            });

            // Server can call this method to pause the current session
            hubProxy.On<dynamic>("remotePauseSession", (data) =>
            {
                Log("Received remote PAUSE SESSION command");

                // timeUsedSeconds is read from the dynamic payload and cast to int directly, with
                // no per-field guard as in the IoT handler.
                RemotePauseSessionRequested?.Invoke(this, new RemotePauseSessionEventArgs
                {
                    TimeUsedSeconds = (int)data.timeUsedSeconds
                });
            });

            // Server can call this method to unpause the current session
            hubProxy.On<dynamic>("remoteUnpauseSession", (data) =>
            {
                Log("Received remote UNPAUSE SESSION command");

                RemoteUnpauseSessionRequested?.Invoke(this, new RemoteUnpauseSessionEventArgs
                {
                    NewStartTime = (DateTime)data.newStartTime,
                    TimeUsedSeconds = (int)data.timeUsedSeconds
                });
            });

            // Server can call this method to control the IoT power switch
            hubProxy.On<dynamic>("remoteIoTPower", (data) =>
            {
                try
                {
                    // Each field is read in its own try block, so a missing or unconvertible field
                    // falls back to false or an empty string instead of dropping the whole
                    // command.
                    bool on = false;
                    try
                    {
                        on = (bool)(data.on);
                    }
                    catch { }

                    string host = "";
                    string deviceId = "";
                    string deviceKey = "";
                    try { host = (string)(data.host) ?? ""; } catch { }
                    try { deviceId = (string)(data.deviceId) ?? ""; } catch { }
                    try { deviceKey = (string)(data.deviceKey) ?? ""; } catch { }

                    // deviceKey is passed on to subscribers but left out of this log line.
                    Log($"Received remote IoT power command - on={on}, host={host}, deviceId={deviceId}");

                    RemoteIoTPowerRequested?.Invoke(this, new RemoteIoTPowerEventArgs
                    {
                        On = on,
                        Host = host,
                        DeviceId = deviceId,
                        DeviceKey = deviceKey
                    });
                }
                catch (Exception ex)
                {
                    // Also catches exceptions thrown by RemoteIoTPowerRequested subscribers, since
                    // the invoke sits inside this try.
                    Log($"Error handling remoteIoTPower payload: {ex.Message}");
                }
            });
        }
        
        /// <summary>
        /// Sends the station ID and MAC to the hub. It runs after every successful ConnectAsync and
        /// after every automatic reconnect, and failures are only logged.
        /// </summary>
        private async Task RegisterStationAsync()
        {
            try
            {
                if (hubProxy != null && isConnected)
                {
                    await hubProxy.Invoke("RegisterStation", stationId, mac);
                    Log($"Station registered: {stationId}");
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to register station: {ex.Message}");
            }
        }
        
        /// <summary>
        /// If not connected, the notification is dropped without retry or queueing; hub errors are
        /// only logged.
        /// </summary>
        public async Task NotifySessionStartedAsync(string sessionId, string username)
        {
            try
            {
                if (hubProxy != null && isConnected)
                {
                    await hubProxy.Invoke("NotifySessionStarted", stationId, sessionId, username);
                    Log($"Notified session started: {username}");
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to notify session started: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Same drop-when-disconnected rule as NotifySessionStartedAsync; durationSeconds is passed
        /// through unchanged.
        /// </summary>
        public async Task NotifySessionStoppedAsync(string sessionId, string username, int durationSeconds)
        {
            try
            {
                if (hubProxy != null && isConnected)
                {
                    await hubProxy.Invoke("NotifySessionStopped", stationId, sessionId, username, durationSeconds);
                    Log($"Notified session stopped: {username}, Duration: {durationSeconds}s");
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to notify session stopped: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Does nothing if there is no connection. Clearing hubProxy and isConnected turns later
        /// Notify calls into no-ops until ConnectAsync builds a new connection.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (connection != null)
                {
                    // No reconnect after an explicit disconnect
                    connection.Closed -= Connection_Closed;
                    connection.Stop();
                    connection.Dispose();
                    connection = null;
                    hubProxy = null;
                    isConnected = false;
                    Log("SignalR disconnected");
                }
            }
            catch (Exception ex)
            {
                Log($"Error disconnecting SignalR: {ex.Message}");
            }
        }
        
        // Connection event handlers
        private void Connection_Closed()
        {
            isConnected = false;
            Log("SignalR connection closed");
            
            // Attempt to reconnect after 5 seconds
            Task.Delay(5000).ContinueWith(async _ =>
            {
                Log("Attempting to reconnect to SignalR...");
                await ConnectAsync();
            });
        }
        
        private void Connection_Reconnecting()
        {
            // Cleared while the client retries on the same connection, so registration and
            // notifications are skipped until Reconnected fires.
            isConnected = false;
            Log("SignalR reconnecting...");
        }
        
        private void Connection_Reconnected()
        {
            isConnected = true;
            Log("SignalR reconnected");
            
            // Re-register station after reconnect
            Task.Run(async () => await RegisterStationAsync());
        }
        
        private void Connection_Error(Exception ex)
        {
            Log($"SignalR error: {ex.Message}");
        }
        
        /// <summary>
        /// Written through System.Diagnostics.Trace, with a tag and a local time to the second, so
        /// it appears only in whatever trace listeners are configured.
        /// </summary>
        private void Log(string message)
        {
            System.Diagnostics.Trace.WriteLine($"[CloudStationSignalR] {DateTime.Now:HH:mm:ss} - {message}");
        }
    }
    
    // Event args for remote session command
    public class RemoteSessionStartEventArgs : EventArgs
    {
        /// <summary>
        /// The remoteStartSession callback assigns every property from RemoteSessionData, so these
        /// initializers only matter for instances built elsewhere.
        /// </summary>
        public string UserId { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string Username { get; set; } = "";
        public string SessionId { get; set; } = "";
        public int TimeLeft { get; set; }
        public int DailyTimeLeft { get; set; }
        public bool EnableDailyTime { get; set; }
        public bool UnlimitedTime { get; set; }
    }
}

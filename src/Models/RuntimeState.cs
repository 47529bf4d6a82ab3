/*
 * Declares separate state sets for the device, server connectivity, a scan job and the agent
 * runtime. The first member of each is its zero value, so an unset field reads as UNKNOWN, IDLE or
 * STOPPED.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Models;

internal enum DeviceState
{
    UNKNOWN,
    NOT_DETECTED,
    DETECTING,
    READY,
    LAST_KNOWN_READY,
    BUSY,
    DISCONNECTED,
    ERROR
}

internal enum ServerConnectivityState
{
    UNKNOWN,
    CHECKING,
    ONLINE,
    DEGRADED,
    OFFLINE,
    AUTH_FAILED
}

internal enum ScanJobState
{
    IDLE,
    PREPARING,
    SCANNING,
    FINALIZING,
    COMPLETED,
    CANCELLED,
    FAILED
}

internal enum AgentRuntimeState
{
    STOPPED,
    STARTING,
    RUNNING,
    DEGRADED,
    STOPPING,
    FAULTED
}

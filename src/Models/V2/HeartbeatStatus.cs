/*
 * Lists the states a heartbeat can report, including a detected anchor mismatch.
 */
namespace Licensing.Models.V2;

public enum HeartbeatStatus { Idle, Online, Offline, AnchorMismatchDetected }

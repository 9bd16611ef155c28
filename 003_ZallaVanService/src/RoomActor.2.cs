using System.IO.Pipes;
using System.Security.Principal;
using Win32 = ZallaVan.Service.NativeMethods;

namespace ZallaVan.Service;

public enum RoomPhase { Idle, Swapping }
/// <summary>
/// Failure reasons reported to OnSwapFailed.
/// </summary>
public enum SwapFailureKind { StagedFileMissing, ShaMismatch, ReplaceFailed, Timeout, WorkbookValidation }
internal enum OutboundKind { Envelope, Ping, Pong }

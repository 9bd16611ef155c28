using System.IO.Pipes;
using System.Security.Principal;

namespace ZallaVan.Service;

public enum RoomPhase { Idle, Swapping }

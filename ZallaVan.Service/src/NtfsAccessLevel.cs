using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace ZallaVan.Service;

/// <summary>NTFS access levels.</summary>
public enum NtfsAccessLevel { None, ReadOnly, ReadWrite }

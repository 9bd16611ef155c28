using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Win32 = ZallaVan.Service.NativeMethods;

namespace ZallaVan.Service;

/// <summary>NTFS access levels.</summary>
public enum NtfsAccessLevel { None, ReadOnly, ReadWrite }

/*
 * Exception carrying a license rejection reason as its message text.
 */
using System;

namespace ZallaVan.Licensing;

public sealed class InvalidLicenseException : Exception
{
    public InvalidLicenseException(string reason) : base(reason) { }
}

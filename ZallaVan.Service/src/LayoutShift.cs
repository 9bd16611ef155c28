namespace ZallaVan.Service;

// One committed layout shift from FromLayoutVersion to ToLayoutVersion; AffectedSheetIndex is the
// sheet it touched, when known.
public sealed record LayoutShift(long FromLayoutVersion, long ToLayoutVersion, int? AffectedSheetIndex);

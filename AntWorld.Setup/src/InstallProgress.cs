namespace AntWorld.Setup;

/// <summary>
/// One report from an install. A null Fraction means no fraction is known: the trail goes
/// indeterminate and "Working…" shows.
/// </summary>
internal sealed record InstallProgress(string Message, double? Fraction);

using System;
namespace AntWorld.Setup;

/// Ant World still runs from the chosen folder, so its files can't be replaced. The view shows the Running page.
internal sealed class GameRunningException : Exception
{
    internal GameRunningException() : base("Ant World is still running from this folder. Close it, then try again.") { }
}

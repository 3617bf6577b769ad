/*
 * Supplies the current UTC time from the system clock through IClock.
 */
using System;

namespace RhinoGit.Core;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

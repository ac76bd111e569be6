/*
 * A sealed exception type whose only constructor passes a message to Exception.
 */
using System;

namespace DrareVan;

public sealed class LauncherException : Exception
{
    public LauncherException(string message) : base(message)
    {
    }
}

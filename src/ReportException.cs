/*
 * An Exception subclass built from a message alone.
 */
using System;

internal sealed class ReportException : Exception
{
    public ReportException(string message) : base(message)
    {
    }
}

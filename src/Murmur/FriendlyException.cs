using System;

namespace Murmur;

/// <summary>A failure whose message is written for the user, with the service's HTTP status and error code where it came from the service.</summary>
internal sealed class FriendlyException : Exception
{
    public readonly int Status;
    public readonly string Code;

    public FriendlyException(string message, int status = 0, string code = null) : base(message)
    {
        Status = status;
        Code = code;
    }
}

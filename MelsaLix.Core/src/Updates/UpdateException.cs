namespace MelsaLix.Core.Updates;

/// <summary>An update that cannot be checked, fetched or trusted; the message is for the user.</summary>
public sealed class UpdateException : CoreException
{
    public UpdateException(string message, Exception? inner) : base(message, inner)
    {
    }
}

namespace MelsaLix.Core;

/// <summary>
/// A failure whose message can be shown to the user as it is.
/// </summary>
public class CoreException : Exception
{
    public CoreException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

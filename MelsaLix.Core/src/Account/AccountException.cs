namespace MelsaLix.Core.Account;

public enum AccountError
{
    /// <summary>No site answered.</summary>
    Unreachable,
    /// <summary>Login or password is wrong.</summary>
    WrongCredentials,
    /// <summary>The site closed the session.</summary>
    SessionEnded,
    /// <summary>The site refused the request and said why.</summary>
    Refused,
    /// <summary>The site has no such address: a version too old for the call.</summary>
    AddressChanged,
    /// <summary>The site's answer could not be read.</summary>
    BadAnswer,
}

/// <summary>A failed call to the account site, with a message the user can act on.</summary>
public sealed class AccountException : CoreException
{
    public AccountException(string message, AccountError error, Exception? inner = null) : base(message, inner)
        => Error = error;

    public AccountError Error { get; }

    /// <summary>The site closed the session: the program signs out.</summary>
    public bool EndsSession => Error == AccountError.SessionEnded;
}

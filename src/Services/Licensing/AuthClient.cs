using System;

namespace RenviNex.Services.Licensing;

/// <summary>Structured result of the demo bootstrap. Token, Jti, Plan, Seats,
/// ValidUntil and Message may be absent; AlreadyBootstrapped tells whether the
/// install had been bootstrapped before.</summary>
public sealed record DemoBootstrapData(
    string? Token,
    string? Jti,
    string? Plan,
    int? Seats,
    string? ValidUntil,
    bool AlreadyBootstrapped,
    string? Message);

/// <summary>Thrown for account-level rejections such as a wrong password or a
/// rate limit.</summary>
public sealed class LicenseTokenException : Exception
{
    /// <summary>
    /// The message becomes Exception.Message; InnerException stays null.
    /// </summary>
    public LicenseTokenException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so its stack trace survives beside the
    /// account-level message.
    /// </summary>
    public LicenseTokenException(string message, Exception inner) : base(message, inner)
    {
    }
}

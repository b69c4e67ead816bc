namespace GalroRio;

/// <summary>
/// A failure the person using the application can act on, phrased in their
/// terms, so a driver or XAML internal is never the message a shop-floor user reads.
/// </summary>
internal sealed class UserException : Exception
{
    /// <summary>
    /// inner keeps the underlying failure for the log; the message is the text meant for the user.
    /// </summary>
    public UserException(string message, Exception? inner = null) : base(message, inner) { }
}

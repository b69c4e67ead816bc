namespace GalroRio.Views;

/// Run-action-and-return-the-object, for assigning a control field when its
/// setup is plain statements rather than an object initialiser.
internal static class AlsoExtension
{
    /// <summary>
    /// Runs the action on the value, then returns that same value so the call can sit inside an
    /// expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}

namespace QuickWake.Core;

/// <summary>
/// A fatal condition carrying a numeric result code.
/// </summary>
public sealed class QuickWakeException : Exception
{
    public int Code { get; }
    /// <summary>
    /// The text becomes Exception.Message; Code is fixed at construction.
    /// </summary>
    public QuickWakeException(int code, string message) : base(message) => Code = code;
}

namespace POS.Shared.Exceptions;

/// <summary>
/// A business rule the request broke; the message is meant for the user.
/// </summary>
public class BusinessRuleException : Exception
{
    public BusinessRuleException(string message, string? title = null)
        : base(message)
    {
        Title = title;
    }

    public string? Title { get; }
}

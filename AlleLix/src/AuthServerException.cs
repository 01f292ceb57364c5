/*
 * A sealed exception whose only constructor passes a message to its base.
 */
namespace AlleLix;

public sealed class AuthServerException : Exception
{
    public AuthServerException(string message) : base(message) { }
}

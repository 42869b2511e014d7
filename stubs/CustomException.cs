// Stand-in for the maker's Elladex.ErrorHandling library, which can't be had: only what this project calls.
namespace Elladex.ErrorHandling.Exceptions;

public abstract class CustomException(string message) : Exception(message)
{
    public abstract string ErrorTitle { get; }

    public abstract string ErrorCode { get; }
}

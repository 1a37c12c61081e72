/*
 * Declares a contract for objects that expose a readable error message.
 */
namespace Common.App
{
    public interface IErrorable
    {
        string ErrorMessage { get; }
    }
}

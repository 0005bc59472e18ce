/*
 * Failure carrying a user-facing message and the exit code Main returns.
 */
namespace QUABETIX
{
    public class UpdaterException : System.Exception
    {
        public readonly int Code;
        public UpdaterException(string message, int code) : base(message)
        {
            Code = code;
        }
    }
}

/*
 * Script result with a success flag and message; Success starts true.
 */
namespace RENRITIA.Library.Domain
{
    public class InvokeScriptResult
    {
        public InvokeScriptResult()
        {
            Success = true;
        }

        public bool Success { get; set; }

        public string Message { get; set; }
    }
}

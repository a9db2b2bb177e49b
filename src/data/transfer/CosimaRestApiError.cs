/*
 * Carries the fields of a REST API error response, each nullable because any of them may be
 * absent.
 */
namespace Launcher.data.transfer
{
    class CosimaRestApiError
    {
        public string? ExceptionClass { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public string? DetailMessage { get; set; }
    }
}

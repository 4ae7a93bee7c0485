/*
 * Shapes the error object the API returns in JSON and joins its parts into one readable line.
 */
namespace Zalnomex.API.Client
{
    public class ErrorResultDTO
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }

        public string FullError => Type + ": " + Name + " - " + Message;
    }

    public class ApiErrorResultDTO
    {
        public ErrorResultDTO Error { get; set; }
    }
}

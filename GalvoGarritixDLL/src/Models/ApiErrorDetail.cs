/*
 * Plain holder for an optional error message and an optional error code.
 */
namespace GalvoGarritixDLL.Models
{
    public class ApiErrorDetail
    {
        public string? Message { get; set; }

        public string? Code { get; set; }
    }
}

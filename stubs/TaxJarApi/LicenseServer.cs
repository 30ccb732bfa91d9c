// Stand-in for the maker's licence server: refuses every request under /licence/ (any method, any subpath) with
// 403 {"error":"refused","message":"The licence server refused the request: <reason>"}. It never grants a licence or a trial.
namespace TaxJarApi;

public static class LicenseServer
{
    public static void MapLicenseServer(this IEndpointRouteBuilder app) =>
        app.Map("/licence/{**rest}", (string rest) => Results.Json(new
        {
            Error = "refused",
            Message = "The licence server refused the request: " + (rest?.StartsWith("trial", StringComparison.OrdinalIgnoreCase) == true
                ? "no trial period is granted."
                : "no licence is granted for this serial number and store.")
        }, statusCode: StatusCodes.Status403Forbidden));
}

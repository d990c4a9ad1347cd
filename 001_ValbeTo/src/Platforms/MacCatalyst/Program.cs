/*
 * Starts the Mac Catalyst app through AppDelegate and handles launches by URL. OpenUrl rejects a
 * blank URL, LoadUrlParams copies the query values into the static MauiProgram properties, and
 * OpenUrl then logs them with the token masked. Every successful open overwrites all of those
 * properties, and keys missing from the query become null.
 */
using Foundation;

namespace ValbeTo;

public class Program
{
    // This is the main entry point of the application.
    static void Main(string[] args)
    {
        // if you want to use a different Application Delegate class from "AppDelegate"
        // you can specify it here.
        UIKit.UIApplication.Main(args, null, typeof(AppDelegate));
    }
}

[Register ("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    ValbeTo.Shared.Common.ILogger logger;

    public AppDelegate()
    {
        logger = new Common.Logger();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    public override bool OpenUrl(UIKit.UIApplication app, NSUrl url, NSDictionary options)
    {
        try
        {
            var absoluteString = url?.AbsoluteString;
            if (string.IsNullOrWhiteSpace(absoluteString))
            {
                logger.Log("[AppDelegate] OpenUrl called with empty URL.");
                // A blank URL returns false and leaves the stored parameters untouched.
                return false;
            }
            LoadUrlParams(absoluteString);

            logger.Log("AppDelegate OpenUrl called");
            // Only the scheme, authority and path are logged here, so the query string with the
            // token never reaches the log.
            logger.Log("url:"+ new Uri(absoluteString).GetLeftPart(UriPartial.Path) );
            logger.Log("endpoint:" + MauiProgram.endpoint);
            logger.Log("hashendpoint:" + MauiProgram.hashEndpoint);
            logger.Log("reportId:" + MauiProgram.reportId);
            logger.Log("token:" + (string.IsNullOrEmpty(MauiProgram.token) ? "" : "***"));
            logger.Log("url:" + MauiProgram.url);
            logger.Log("attIds:" + MauiProgram.attIds);
            logger.Log("conId:" + MauiProgram.conId);
        }
        catch (Exception ex)
        {
            logger.Log($"[AppDelegate] Exception while processing URL: {ex.Message}");
        }

        // An exception, such as a malformed URI thrown by new Uri, is logged, and the method still
        // returns true.
        return true;
    }

    internal void LoadUrlParams(string absoluteString)
    {
        Uri uri = new Uri(absoluteString);
        string query = uri.Query;

        // Parse the query string
        var parsedQuery = System.Web.HttpUtility.ParseQueryString(query);

        MauiProgram.endpoint = parsedQuery["endpoint"];
        MauiProgram.hashEndpoint = parsedQuery["hashEndpoint"];
        MauiProgram.reportId = parsedQuery["reportId"];
        MauiProgram.token = parsedQuery["token"];
        MauiProgram.url = parsedQuery["protocol"]+"//"+ uri.Authority+ (!string.IsNullOrEmpty(parsedQuery["port"]) ? ":" + parsedQuery["port"] : "");
        MauiProgram.attIds = parsedQuery["attIds"];
        MauiProgram.conId= parsedQuery["conid"];

        // Mass-signing fallback turns on only when both attIds and conid are non-blank.
        MauiProgram.ShouldSendMassSigningFallback = !string.IsNullOrWhiteSpace(MauiProgram.attIds) && !string.IsNullOrWhiteSpace(MauiProgram.conId);
    }
}

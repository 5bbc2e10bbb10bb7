/*
 * Builds a small HTML page for the browser tab that receives the sign-in redirect, with the title
 * and message picked by the success flag.
 */
using System.Net;

namespace Lanvodex;

/// <summary>The page the browser tab shows once the Google sign-in redirect reaches the app.</summary>
public static class OAuthCallbackPage
{
    public static string Build(bool success)
    {
        string title = success ? "Sign-in received" : "Sign-in failed";
        string text = success
            ? "The app received your sign-in. Close this tab and return to the app, which tells whether it succeeded."
            : "The sign-in did not complete. Close this tab and try again from the app.";
        // Encodes every text piece, and uses the title for both the tab title and the heading.
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title)
            + "</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1><p>"
            + WebUtility.HtmlEncode(text) + "</p></body></html>";
    }
}

/*
 * Maps common exception types to fixed user messages and falls back to the exception's own
 * message.
 */
using System.Security.Cryptography;

namespace EvlaVio.Core.Services;

/// <summary>Turns an exception into a short message for the user.</summary>
public static class ErrorTranslator
{
    public static string Translate(Exception ex, string context = "")
    {
        // Unwraps only one level, so an AggregateException nested inside another keeps its inner
        // wrapper.
        if (ex is AggregateException { InnerException: { } inner }) ex = inner;
        string message = ex switch
        {
            OperationCanceledException => "The operation was cancelled.",
            TimeoutException => "The NAS did not answer in time.",
            CryptographicException => "The data could not be decrypted: it is damaged or the key is wrong.",
            System.Net.Http.HttpRequestException => "The server could not be reached.",
            _ => ex.Message,
        };
        // The first letter of the context is capitalised: the context "upload" with a timeout
        // gives "Upload failed: The NAS did not answer in time."
        return context.Length == 0 ? message : $"{char.ToUpper(context[0])}{context[1..]} failed: {message}";
    }
}

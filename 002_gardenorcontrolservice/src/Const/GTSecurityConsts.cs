namespace gardenor_control_service.Const;

/// <summary>
/// Constants are compiled into the code that uses them, so a change needs every referencing
/// assembly rebuilt.
/// </summary>
public class GTSecurityConsts
{
    /// <summary>
    /// Shared secret expected via the X-GT-ApiKey header for SignalR clients.
    /// </summary>
    public const string SignalRApiKey = "YOUR_SIGNALR_API_KEY";

    /// <summary>
    /// Custom API key header name.
    /// </summary>
    public const string ApiKeyHeaderName = "X-GT-ApiKey";

    /// <summary>
    /// Authentication scheme name for API key auth.
    /// </summary>
    public const string AuthenticationScheme = "GTApiKey";
}

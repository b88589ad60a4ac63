namespace gardenor_control_service.Const
{
    /// <summary>
    /// Shared constants for the API key authentication used on the hub connection.
    /// </summary>
    public class GTSecurityConsts
    {
        /// <summary>
        /// The API key for SignalR.
        /// </summary>
        public const string SignalRApiKey = "<SIGNALR_API_KEY>";

        /// <summary>
        /// The name of the header containing the the API key.
        /// </summary>
        public const string ApiKeyHeaderName = "X-GT-ApiKey";

        /// <summary>
        /// Identifier for the GeniusTools API key authentication scheme.
        /// </summary>
        public const string AuthenticationScheme = "GTApiKey";

    }
}

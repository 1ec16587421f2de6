/// <summary>
/// The services a client can be pointed at; each gets its URL from SetUploadUrl.
/// </summary>
public enum MessageEndpoint
{
    Primary,
    Beta,
    LocalHost
}

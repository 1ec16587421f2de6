/// <summary>
/// A client of one of several services: Target picks which one the next request goes to.
/// </summary>
public interface IResultTarget
{
    MessageEndpoint Target { get; set; }
    void SetUploadUrl(MessageEndpoint p_key, string p_url);
}

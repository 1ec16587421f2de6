/// <summary>
/// Serves a workload engine over standard input and output until the parent says exit.
/// </summary>
public interface IAttachable
{
    void Serve(IEventHost host);
}

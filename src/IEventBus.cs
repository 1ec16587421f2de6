/*
 * An event bus is given its XML configuration and then started; callers poll IsBusy until it is
 * idle, then read GetResult.
 */
using System.Xml.Linq;

public interface IEventBus
{
    void Subscribe(ItemEventHandler handler);
    void SetConfiguration(XElement root);
    void Start();
    bool IsBusy { get; }
    XElement GetResult();
}

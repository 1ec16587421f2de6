using System.Xml.Linq;

public interface IEventBus
{
    void Subscribe(ItemEventHandler fp);
    void Publish(XElement root);
    void Start();
    bool IsBusy { get; }
    XElement GetResult();
}

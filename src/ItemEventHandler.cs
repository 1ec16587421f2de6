/// <summary>
/// Receives each LogSource status that an event bus hands to its subscribers.
/// </summary>
public delegate void ItemEventHandler(object sender, LogSource source);

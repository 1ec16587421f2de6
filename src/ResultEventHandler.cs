/// <summary>
/// Receives text events; the launcher prints each one's GetText to the console.
/// </summary>
public delegate void ResultEventHandler(object sender, TextEventArgs e);

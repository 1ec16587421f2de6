/// <summary>
/// Event handler signature receiving a sender and StateChangedEventArgs payload.
/// </summary>
public delegate void ChangeHandler(object sender, StateChangedEventArgs e);

/*
 * Event data holding one string, fixed at construction; GetText returns it unchanged, null
 * included.
 */
using System;

public sealed class TextEventArgs : EventArgs
{
    private string text;

    public TextEventArgs(string text)
    {
        this.text = text;
    }

    public string GetText()
    {
        return text;
    }
}

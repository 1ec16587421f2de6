/*
 * Registers a named window message and checks that WindowMessenger posts set events under that
 * code, with the set number in WParam and a state index in LParam, in send order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

public class MessengerTests
{
    /// <summary>
    /// Sequential layout lets the marshaller fill the fields in the order PeekMessage writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public IntPtr Window;
        public uint Code;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("libwin32.so")]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("libwin32.so")]
    private static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);

    [Fact]
    public void SetEventsAreBroadcastUnderTheRegisteredCode()
    {
        uint code = RegisterWindowMessage("Messenger test");
        Assert.NotEqual(code, RegisterWindowMessage("Another name"));
        WindowMessenger messenger = new WindowMessenger("Messenger test");
        foreach (LogSource.DisplayTarget state in new[] { LogSource.DisplayTarget.WorkSetBegin, LogSource.DisplayTarget.WorkSetWorkBegin,
            LogSource.DisplayTarget.WorkSetEnd, LogSource.DisplayTarget.FAILED, LogSource.DisplayTarget.WorkSetInitBegin })
        {
            messenger.SendDisplayNotification(7, state);
        }

        List<long> states = new List<long>();
        Message message;
        // With min and max both equal to the code only this message is read; the final 1 removes
        // each one, so the loop ends once none are left.
        while (PeekMessage(out message, IntPtr.Zero, code, code, 1))
        {
            Assert.Equal(7UL, message.WParam.ToUInt64());
            states.Add(message.LParam.ToInt64());
        }
        // Five states are sent but four values arrive: WorkSetInitBegin posts nothing, and the
        // rest map to 0 through 3 in send order.
        Assert.Equal(new long[] { 0, 1, 2, 3 }, states);
    }
}

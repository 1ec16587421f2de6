/*
 * Broadcasts a registered window message that reports the display state of a process. The
 * constructor registers the message name to obtain its code, and SendDisplayNotification sends the
 * process id in wParam and a state code from 0 to 3 in lParam to all top-level windows.
 */
using System;
using System.Runtime.InteropServices;

sealed class WindowMessenger
{
    private uint m_bm_message_code;

    [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
    private static extern uint RegisterWindowMessage(string p_message);

    [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
    private static extern bool SendNotifyMessage(IntPtr p_recipients, uint p_message_code, UIntPtr p_wparam, IntPtr p_lparam);

    public WindowMessenger(string p_message_name)
    {
        // RegisterWindowMessage returns the same code for the same name in every process, so
        // receivers that register the same name can recognize the message.
        m_bm_message_code = RegisterWindowMessage(p_message_name);
    }

    /// <summary>
    /// 0xffff is HWND_BROADCAST, which addresses every top-level window.
    /// </summary>
    static IntPtr _BROADCAST_MESSAGE_RECIPIENTS = new IntPtr(0xffff);

    public void SendDisplayNotification(UInt32 p_pid, LogSource.DisplayTarget p_state)
    {
        UIntPtr l_pid = new UIntPtr(p_pid);

        IntPtr l_action = IntPtr.Zero;
        bool l_send = true;
        switch (p_state)
        {
            case LogSource.DisplayTarget.CREATED:
                l_action = new IntPtr(0);
                break;
            case LogSource.DisplayTarget.RUNNING:
                l_action = new IntPtr(1);
                break;
            case LogSource.DisplayTarget.FINISHED:
                l_action = new IntPtr(2);
                break;
            case LogSource.DisplayTarget.FAILED:
                l_action = new IntPtr(3);
                break;
            // States without a mapping send nothing at all.
            default:
                l_send = false;
                break;
        }

        if (l_send)
        {
            // SendNotifyMessage does not wait for windows on other threads to process the message,
            // and its return value is ignored here.
            SendNotifyMessage(_BROADCAST_MESSAGE_RECIPIENTS, m_bm_message_code, l_pid, l_action);
        }
    }
}

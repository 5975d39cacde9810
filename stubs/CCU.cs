// Stand-in for the CCU, the client program that sends alerts, which can't be had here:
// its COM UI manager, kept in this process, and its sending side, WM_COPYDATA through Mono's window system.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace CCU_UIMgr
{
    public class CCCU_UIManagerClass
    {
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        // The real one connects to the CCU; this one keeps its values here.
        public void Init(string client)
        {}

        public void SetData(string name, string value)
        {
            lock (m_Values)
            {
                m_Values[name] = value;
            }
            Console.WriteLine(name + " = " + value);
        }
    }

    public static class AlertSender
    {
        const int WM_COPYDATA = 0x4A;

        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Sends the alert to the window as WM_COPYDATA. Mono has no user32: the message goes through its internal XplatUI.
        /// Sent from another thread, it is handled at the window thread's next DoEvents, after this returns,
        /// so the data is left allocated.
        /// </summary>
        public static void Send(IntPtr window, string alert)
        {
            COPYDATASTRUCT cds;
            cds.dwData = IntPtr.Zero;
            cds.cbData = Encoding.Default.GetByteCount(alert) + 1;
            cds.lpData = Marshal.StringToHGlobalAnsi(alert);
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
            Marshal.StructureToPtr(cds, lParam, false);

            Assembly forms = typeof(Control).Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo send = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            send.Invoke(null, new object[] { window, Enum.ToObject(msg, WM_COPYDATA), IntPtr.Zero, lParam });
        }
    }
}

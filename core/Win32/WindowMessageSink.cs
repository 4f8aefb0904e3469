/*
 * Gives code without a form a window handle that can receive messages, and turns each received
 * message into a managed event. The constructor creates the SinkWindow's handle.
 * SinkWindow.WndProc hands every message to the owner's OnMessage before default processing.
 * Dispose destroys the handle once and ignores later calls.
 */
using System;
using System.Windows.Forms;

namespace VELNORA.Win32
{
    /// <summary>
    /// A window message as received by the sink's window procedure.
    /// </summary>
    public class WndProcMessage : EventArgs
    {
        public WndProcMessage(int message, IntPtr wParam)
        {
            this.Message = message;
            this.WParam = wParam;
        }

        public int Message { get; private set; }
        public IntPtr WParam { get; private set; }
    }

    /// <summary>
    /// A hidden native window that reports the messages it receives.
    /// </summary>
    public class WindowMessageSink : IDisposable
    {
        private SinkWindow window;

        public WindowMessageSink()
        {
            this.window = new SinkWindow(this);
            // An empty CreateParams gives a parentless window without a visible style. Creating
            // the handle here makes Handle usable as soon as construction returns.
            this.window.CreateHandle(new CreateParams());
        }

        public event EventHandler<WndProcMessage> WndProcMessageReceived;

        public IntPtr Handle
        {
            // After Dispose, this reports IntPtr.Zero instead of a destroyed handle.
            get { return this.window == null ? IntPtr.Zero : this.window.Handle; }
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (this.IsDisposed)
            {
                return;
            }

            this.IsDisposed = true;
            if (this.window != null)
            {
                this.window.DestroyHandle();
                this.window = null;
            }
        }

        private void OnMessage(ref Message m)
        {
            // Copying the delegate first keeps a subscriber that leaves between the null check and
            // the call from causing a null invocation.
            var handler = this.WndProcMessageReceived;
            if (handler != null)
            {
                // Only the message id and wParam are copied into the event, so handlers cannot
                // read lParam or set the message result.
                handler(this, new WndProcMessage(m.Msg, m.WParam));
            }
        }

        private class SinkWindow : NativeWindow
        {
            private readonly WindowMessageSink owner;

            public SinkWindow(WindowMessageSink owner)
            {
                this.owner = owner;
            }

            protected override void WndProc(ref Message m)
            {
                // Subscribers are notified before the base window procedure runs default handling
                // for the message.
                this.owner.OnMessage(ref m);
                base.WndProc(ref m);
            }
        }
    }
}

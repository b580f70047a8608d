/*
 * Runs a background thread that owns a Windows message queue and lets other threads post messages
 * to it by thread ID. The constructor blocks until the thread's callback signals readiness, so
 * ThreadId is already set when PostMessageToThread is called.
 */
using System;
using Strings;
using static PInvoke.User32;
using static PInvoke.Kernel32;

namespace App2
{
    class MessageThread
    {
        private int n_id;
        public int ThreadId { get => n_id; private set => n_id = value; }

        private readonly System.Threading.Thread thread;
        public System.Threading.Thread GetWorkerThread() => thread;

        public unsafe MessageThread(string name, System.Threading.ThreadPriority? priority,
            Action<System.Threading.AutoResetEvent> handle)
        {
            // -1 marks the ID as unknown until the worker thread assigns it.
            n_id = -1;
            var signal = new System.Threading.AutoResetEvent(false);

            thread = new System.Threading.Thread(
                () => {
                    MSG msg;
                    // Peeking with PM_NOREMOVE makes Windows create this thread's message queue,
                    // so messages posted after the signal are not dropped.
                    PeekMessage(&msg, IntPtr.Zero, 0, 0, PeekMessageRemoveFlags.PM_NOREMOVE);
                    ThreadId = GetCurrentThreadId();

                    // The callback must Set the signal once it is ready; otherwise the constructor
                    // throws after five seconds while the thread keeps running.
                    handle(signal);
                })
            {
                // As a background thread it does not keep the process alive.
                IsBackground = true,
            };
            if (name != null) GetWorkerThread().Name = name;
            if (priority is not null) GetWorkerThread().Priority = (System.Threading.ThreadPriority)priority!;
            GetWorkerThread().Start();

            if (!signal.WaitOne(TimeSpan.FromSeconds(5)))
            {
                throw new Exception(StringTable.GetString32());
            }
        }

        public MessageThread(Action<System.Threading.AutoResetEvent> handle) :
            this(null, null, handle)
        {
        }

        public bool PostMessageToThread(WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            return PostThreadMessage(ThreadId, msg, wParam, lParam);
        }
    }
}

// Stand-in for the CoreAudio package (Windows' audio device notifications, not here): the
// process getting SIGUSR1 stands for "the default output device changed".
using System;
using System.Runtime.InteropServices;

namespace CoreAudio
{
    public class MMDeviceEnumerator
    {
    }

    public class DefaultDeviceChangedEventArgs : EventArgs
    {
    }

    public class MMNotificationClient
    {
        const int SIGUSR1 = 10;

        readonly PosixSignalRegistration registration;

        public event EventHandler<DefaultDeviceChangedEventArgs> DefaultDeviceChanged;

        public MMNotificationClient(MMDeviceEnumerator enumerator)
        {
            registration = PosixSignalRegistration.Create((PosixSignal)SIGUSR1, context =>
            {
                // Handled: the signal's default action would end the process.
                context.Cancel = true;
                DefaultDeviceChanged?.Invoke(this, new DefaultDeviceChangedEventArgs());
            });
        }
    }
}

using System;

namespace Intel.Manageability.Redirection
{
    /// <summary>
    /// The redirection features of a device: Serial-over-LAN and IDE redirection.
    /// </summary>
    public interface IRedirection
    {
        /// <summary>
        /// The SOL feature.
        /// </summary>
        IRedirectionSOL SOL { get; }

        /// <summary>
        /// The IDE-R feature.
        /// </summary>
        IRedirectionIDER IDER { get; }
    }

    /// <summary>
    /// Serial-over-LAN: opens a session, writes text and reports received text as events.
    /// </summary>
    public interface IRedirectionSOL : IDisposable
    {
        /// <summary>
        /// Opens a SOL session with the default timeouts.
        /// </summary>
        void StartSOL();

        /// <summary>
        /// Opens a SOL session with the given timeouts.
        /// </summary>
        void StartSOL(SOLTimeouts timeouts);

        /// <summary>
        /// Closes the SOL session.
        /// </summary>
        void StopSOL();

        /// <summary>
        /// Sends text, UTF-8 encoded, over the open session.
        /// </summary>
        void Write(string text);

        /// <summary>
        /// Sends bytes over the open session.
        /// </summary>
        void WriteBytes(byte[] buffer);

        /// <summary>
        /// The state of the session.
        /// </summary>
        SOLState CurrentSessionState { get; }

        /// <summary>
        /// The timeouts of the open session.
        /// </summary>
        SOLTimeouts Timeouts { get; }

        /// <summary>
        /// Raised on every state change and for every chunk of received text.
        /// </summary>
        event EventHandler<SOLEventArgs> OnStatusChange;

        /// <summary>
        /// Whether the SOL interface is enabled on the device.
        /// </summary>
        bool GetInterfaceState();

        /// <summary>
        /// Enables or disables the SOL interface on the device.
        /// </summary>
        void SetInterfaceState(bool enabled);
    }

    /// <summary>
    /// IDE redirection: exposes a CD image and a floppy image to the device as drives.
    /// </summary>
    public interface IRedirectionIDER : IDisposable
    {
        /// <summary>
        /// Opens an IDE-R session with both images.
        /// </summary>
        void StartIDER(string cd, string floppy);

        /// <summary>
        /// Opens an IDE-R session with both images and the given timeouts.
        /// </summary>
        void StartIDER(string cd, string floppy, IDERTimeouts timeouts);

        /// <summary>
        /// Opens an IDE-R session with both images, the given timeouts and device state timing.
        /// </summary>
        void StartIDER(string cd, string floppy, IDERTimeouts timeouts, RedirectState state);

        /// <summary>
        /// Opens an IDE-R session with both images and the given device state timing.
        /// </summary>
        void StartIDER(string cd, string floppy, RedirectState state);

        /// <summary>
        /// Opens an IDE-R session with a CD image only.
        /// </summary>
        void StartIDERCD(string cd);

        /// <summary>
        /// Opens an IDE-R session with a CD image only and the given timeouts.
        /// </summary>
        void StartIDERCD(string cd, IDERTimeouts timeouts);

        /// <summary>
        /// Opens an IDE-R session with a CD image only, the given timeouts and device state timing.
        /// </summary>
        void StartIDERCD(string cd, IDERTimeouts timeouts, RedirectState state);

        /// <summary>
        /// Opens an IDE-R session with a CD image only and the given device state timing.
        /// </summary>
        void StartIDERCD(string cd, RedirectState state);

        /// <summary>
        /// Opens an IDE-R session with a floppy image only.
        /// </summary>
        void StartIDERFloppy(string floppy);

        /// <summary>
        /// Opens an IDE-R session with a floppy image only and the given timeouts.
        /// </summary>
        void StartIDERFloppy(string floppy, IDERTimeouts timeouts);

        /// <summary>
        /// Opens an IDE-R session with a floppy image only, the given timeouts and device state timing.
        /// </summary>
        void StartIDERFloppy(string floppy, IDERTimeouts timeouts, RedirectState state);

        /// <summary>
        /// Opens an IDE-R session with a floppy image only and the given device state timing.
        /// </summary>
        void StartIDERFloppy(string floppy, RedirectState state);

        /// <summary>
        /// Closes the IDE-R session.
        /// </summary>
        void StopIDER();

        /// <summary>
        /// The CD image of the open session.
        /// </summary>
        string CD { get; }

        /// <summary>
        /// The floppy image of the open session.
        /// </summary>
        string Floppy { get; }

        /// <summary>
        /// The state of the session.
        /// </summary>
        IDERState CurrentSessionState { get; }

        /// <summary>
        /// Raised on every state change.
        /// </summary>
        event EventHandler<IDEREventArgs> OnStatusChange;

        /// <summary>
        /// The statistics of the open session.
        /// </summary>
        IDERStatistics GetStatistics();

        /// <summary>
        /// The timeouts of the open session.
        /// </summary>
        IDERTimeouts Timeouts { get; }

        /// <summary>
        /// Whether the IDE-R interface is enabled on the device.
        /// </summary>
        bool GetInterfaceState();

        /// <summary>
        /// Enables or disables the IDE-R interface on the device.
        /// </summary>
        void SetInterfaceState(bool enabled);
    }
}

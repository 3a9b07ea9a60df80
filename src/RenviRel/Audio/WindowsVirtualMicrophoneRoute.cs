using RenviRel.Lite;

namespace RenviRel.Audio {
    /// <summary>
    /// Where the host's microphone audio goes: into the virtual cable, when its driver is there.
    /// </summary>
    internal static class WindowsVirtualMicrophoneRoute {
        /// <summary>
        /// Called at every start before the dock, so it only starts the endpoint inventory in the
        /// background (the first session then finds it ready) and logs the route, which tells why
        /// a host refuses the microphone. A driver installed since the last start is seen here.
        /// </summary>
        internal static void RefreshInstallation() {
            WindowsMicrophoneDevices.Start().ContinueWith(_ => LiteInstallation.Log("Virtual microphone route: "
                + (WindowsMicrophoneDevices.VirtualError ?? "CABLE Input present") + "; source=" + (WindowsMicrophoneDevices.SourceName ?? WindowsMicrophoneDevices.SourceError)));
        }
    }
}

using System;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

namespace RenviRel.Audio {
    /// <summary>
    /// The audio endpoints that matter to the session microphone: the capture endpoint the viewer
    /// records from, and the playback end of the virtual cable that the host plays into. WASAPI is
    /// asked once per start on a worker thread, because endpoint enumeration can take seconds and
    /// must not hold the dock.
    /// </summary>
    internal static class WindowsMicrophoneDevices {
        /// <summary>
        /// The cable's two ends: the host plays into its input, and Windows offers its output to
        /// every program as a microphone, so that end is never a source to send.
        /// </summary>
        internal const string CableInput = "CABLE Input", CableOutput = "CABLE Output";
        static readonly object gate = new object(); static Task inventory;
        /// <summary>
        /// The source's WASAPI endpoint ID; SourceLabel is its friendly name, which the WinMM
        /// device names that capture uses are cut from.
        /// </summary>
        internal static string SourceName { get; private set; }
        internal static string SourceLabel { get; private set; }
        internal static string SourceError { get; private set; }
        internal static string VirtualError { get; private set; }
        internal static Task Start() { lock (gate) return inventory ?? (inventory = Task.Run(() => Take())); }
        internal static void WaitForInventory() { if (!Start().Wait(15000)) SourceError = VirtualError = "فهرست دستگاه‌های صوتی ویندوز در ۱۵ ثانیه آماده نشد."; }
        static void Take() {
            try {
                using (var devices = new MMDeviceEnumerator()) {
                    // Communications first: it is the device Windows gives to calls, which is what a
                    // person speaking to the other side expects.
                    MMDevice source = devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications) ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications) : null;
                    if (source == null || source.FriendlyName.Contains(CableOutput))
                        source = devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).FirstOrDefault(d => !d.FriendlyName.Contains(CableOutput));
                    if (source != null) { SourceName = source.ID; SourceLabel = source.FriendlyName; SourceError = null; }
                    else SourceError = "میکروفونی روی این دستگاه پیدا نشد.";
                    VirtualError = devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Any(d => d.FriendlyName.Contains(CableInput))
                        ? null : "درایور میکروفون مجازی (CABLE Input) نصب نیست.";
                }
            }
            // Without Windows' audio service (and under Mono, which has no COM) there is no
            // endpoint to ask; the reason is kept for the report and the session dialog.
            catch (Exception error) { SourceError = VirtualError = "دستگاه‌های صوتی ویندوز در دسترس نیستند: " + error.Message; }
        }
    }
}

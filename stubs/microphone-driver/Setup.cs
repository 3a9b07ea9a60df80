using System;

/// <summary>
/// Stands in for the setup of the third-party virtual audio cable driver that the real package
/// carries (a Windows installer adding the "CABLE Input" playback device and its "CABLE Output"
/// microphone). It installs nothing: it says so and succeeds, so that the exe's unpack-and-run
/// path (--install-virtual-microphone, the machine installer) can be run here.
/// </summary>
static class Setup {
    static int Main(string[] args) { Console.WriteLine("virtual microphone driver placeholder: setup " + string.Join(" ", args) + " (nothing installed)"); return 0; }
}

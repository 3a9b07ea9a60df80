using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RenviRel.Lite.Tests
{
    static class Support
    {
        internal static readonly string Repo = FindRepo();
        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "RenviRelLite.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
        // Every folder a run makes sits under one root, removed when the test domain goes.
        static readonly string Root = Scratch();
        static string Scratch()
        {
            string root = Path.Combine(Path.GetTempPath(), "renvirel-tests-" + Guid.NewGuid().ToString("N"));
            EventHandler remove = delegate { try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
            AppDomain.CurrentDomain.DomainUnload += remove; AppDomain.CurrentDomain.ProcessExit += remove;
            return root;
        }
        internal static string TempDir() { return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName; }
        /// <summary>A fresh LocalApplicationData (Mono reads XDG_DATA_HOME on every call), so a fresh identity.</summary>
        internal static string FreshData() { string dir = TempDir(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir); return dir; }
        /// <summary>
        /// Runs body on the one STA thread that every window test shares, as Program.Main runs the
        /// app on one thread, and rethrows what it throws. Mono's WindowsFormsSynchronizationContext
        /// posts every await's continuation to the thread that first made it.
        /// </summary>
        static readonly BlockingCollection<Action> ui = UiThread();
        static BlockingCollection<Action> UiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
            return work;
        }
        internal static void Sta(Action body)
        {
            Exception error = null; var done = new ManualResetEventSlim();
            ui.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            Assert.True(done.Wait(TimeSpan.FromMinutes(4)), "STA thread hung");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
        /// <summary>
        /// Runs the dock in Application.Run, as Program.Main does (a test's own pump can hide what the
        /// real loop does, such as which timers Mono ticks), while drive steps it from another thread.
        /// The dock exits when drive returns, and what drive throws is rethrown here.
        /// </summary>
        internal static void Run(MainForm dock, Action<Driver> drive)
        {
            Exception error = null;
            Task.Run(() => { try { drive(new Driver(dock)); } catch (Exception e) { error = e; } finally { dock.BeginInvoke(new Action(() => typeof(MainForm).GetMethod("Exit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dock, null))); } });
            Application.Run(dock); Application.DoEvents();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
        /// <summary>Steps a dock that runs in its own loop: each read and step runs on the dock's thread.</summary>
        internal sealed class Driver
        {
            readonly Form form; internal Driver(Form form) { this.form = form; }
            internal bool Until(Func<bool> done, int ms = 20000) { return SpinWait.SpinUntil(() => { Thread.Sleep(50); return Read(done); }, ms); }
            internal T Read<T>(Func<T> value) { return (T)form.Invoke(value); }
            internal void Do(Action step) { form.Invoke(step); }
        }
        internal static bool Pump(Func<bool> done, int ms = 20000)
        {
            var clock = Stopwatch.StartNew();
            while (!done()) { if (clock.ElapsedMilliseconds > ms) return false; Application.DoEvents(); Thread.Sleep(10); }
            return true;
        }
    }

    /// <summary>The signaling stand-in on 127.0.0.1:5081, up for the whole collection.</summary>
    public sealed class SignalingFixture : IDisposable
    {
        internal const string Url = "http://127.0.0.1:5081/";
        readonly Process server;
        public SignalingFixture()
        {
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(Support.Repo, "stubs/signaling/bin/Debug/net10.0/signaling.dll") + "\" --urls http://127.0.0.1:5081")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            server.OutputDataReceived += delegate { }; server.ErrorDataReceived += delegate { };
            server.BeginOutputReadLine(); server.BeginErrorReadLine();
            using (var http = new HttpClient())
                for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30) && !server.HasExited; Thread.Sleep(200))
                    try { if (http.PostAsync(Url + "remote/negotiate?negotiateVersion=1", new StringContent("")).Result.IsSuccessStatusCode) return; }
                    catch (AggregateException) { }
            Dispose(); throw new InvalidOperationException("The signaling stand-in did not answer negotiate.");
        }
        public void Dispose() { try { server.Kill(); server.WaitForExit(5000); } catch (InvalidOperationException) { } server.Dispose(); }
    }

    [CollectionDefinition("signaling")]
    public sealed class SignalingCollection : ICollectionFixture<SignalingFixture> { }
}

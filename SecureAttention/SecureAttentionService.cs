using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RenviRel.Lite.SecureAttention {
    /// <summary>
    /// Ctrl+Alt+Del can be simulated only by a LocalSystem service (SendSAS with asUser false), so
    /// this service does it for the Lite exe and its engine, which run as the signed-in user. It
    /// serves the pipe in SecureAttentionClient's framing: a 4-byte length in machine order, then
    /// UTF-8 JSON, both ways.
    /// </summary>
    sealed class SecureAttentionService : ServiceBase {
        const string PipeName = "RenviRelLite.SecureAttention";
        CancellationTokenSource stopping; Task serving;
        SecureAttentionService() { ServiceName = "RenviRelLiteSecureAttention"; CanStop = true; }

        static int Main(string[] args) {
            // --console serves the same loop in the foreground, for running it outside the service
            // manager (under Mono here); it ends on Ctrl+C.
            if (Array.IndexOf(args, "--console") < 0) { Run(new SecureAttentionService()); return 0; }
            using (var stop = new CancellationTokenSource()) {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Cancel(); };
                Console.WriteLine("serving " + PipeName);
                try { Serve(stop.Token).GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
                return 0;
            }
        }
        protected override void OnStart(string[] args) { stopping = new CancellationTokenSource(); serving = Task.Run(() => Serve(stopping.Token)); }
        protected override void OnStop() { stopping.Cancel(); try { serving.Wait(5000); } catch (AggregateException) { } }

        static async Task Serve(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                NamedPipeServerStream pipe = null;
                try { pipe = Create(); await pipe.WaitForConnectionAsync(token); }
                catch { pipe?.Dispose(); if (token.IsCancellationRequested) throw new OperationCanceledException(token); await Task.Delay(250); continue; }
                // Each client is answered on its own task, so a client that stalls never holds the
                // pipe from the next one; its own 5 s deadline ends it.
                _ = Task.Run(() => Answer(pipe));
            }
        }
        static NamedPipeServerStream Create() {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Interactive users may ask, network logons may not: the Interactive SID is absent from
            // their tokens.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
        }
        static async Task Answer(NamedPipeServerStream pipe) {
            using (pipe) using (var deadline = new CancellationTokenSource(5000)) {
                string reply;
                try {
                    byte[] header = new byte[4]; await Read(pipe, header, deadline.Token);
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 1 || length > 4096) return;
                    byte[] body = new byte[length]; await Read(pipe, body, deadline.Token);
                    var request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                    object operation;
                    if (request == null || !request.TryGetValue("operation", out operation) || !"sas".Equals(operation)) reply = Refuse("unknown operation");
                    else { Send(pipe); reply = "{\"ok\":true}"; }
                }
                catch (Exception error) when (!(error is IOException) && !(error is OperationCanceledException)) { reply = Refuse(error.Message); }
                catch { return; }
                try {
                    byte[] answer = Encoding.UTF8.GetBytes(reply);
                    await pipe.WriteAsync(BitConverter.GetBytes(answer.Length), 0, 4, deadline.Token);
                    await pipe.WriteAsync(answer, 0, answer.Length, deadline.Token);
                    await pipe.FlushAsync(deadline.Token);
                    // On Windows closing the server end drops what the client has not read yet.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT) pipe.WaitForPipeDrain();
                }
                catch { }
            }
        }
        /// <summary>
        /// SendSAS does nothing unless the machine's policy lets services generate the SAS
        /// (SoftwareSASGeneration 1, or 3 with Ease of Access applications), so the service allows
        /// them when it does not; impersonating the caller sends the SAS to the caller's session.
        /// Mono has neither, and the plain call stays.
        /// </summary>
        static void Send(NamedPipeServerStream pipe) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { SendSAS(false); return; }
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), policy = machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")) {
                int allowed = policy.GetValue("SoftwareSASGeneration") as int? ?? 0;
                if ((allowed & 1) == 0) policy.SetValue("SoftwareSASGeneration", allowed | 1, RegistryValueKind.DWord);
            }
            pipe.RunAsClient(() => SendSAS(false));
        }
        static string Refuse(string reason) { return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "ok", false }, { "error", reason } }); }
        static async Task Read(Stream stream, byte[] bytes, CancellationToken token) { int offset = 0; while (offset < bytes.Length) { int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset, token); if (read == 0) throw new EndOfStreamException(); offset += read; } }
        [DllImport("sas.dll")] static extern void SendSAS(bool asUser);
    }
}

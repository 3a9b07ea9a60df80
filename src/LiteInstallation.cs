/*
 * Decides at startup whether this process runs in place, hands off to an installed copy, or
 * performs a machine-wide install or uninstall. An administrator run copies the EXE into a freshly
 * secured staging folder and starts that copy as a SYSTEM scheduled task with a --machine-*
 * switch. Only that staged SYSTEM copy verifies the embedded engine, closes old UI processes
 * through per-session user tasks, swaps the installed EXE and writes registry, shortcut, firewall
 * and driver state. Exit codes used here include 0 success, 10 insufficient rights, 16 copy
 * mismatch, 17 newer version installed, 20 no logged-in user, 22 malformed payload, 40 UI still
 * running, 41 task timeout and 43 unexpected failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using SevenZip.Compression.LZMA;

namespace RenviRel.Lite {
    internal static class LiteInstallation {
        internal const string ProductName="RenviRel Lite";
        internal const string UninstallKey=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RenviRelLite";
        const string RunKey=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string RunValueName="RenviRelLite";
        /// <summary>
        /// Numeric values of the Task Scheduler 2.0 enumerations, needed because the scheduler is
        /// driven late-bound through dynamic and no interop types are referenced.
        /// </summary>
        const int TaskCreate=2,TaskLogonInteractiveToken=3,TaskLogonServiceAccount=5,TaskRunLevelLua=0,TaskRunLevelHighest=1,TaskStateRunning=4,TaskRunUseSessionId=4;
        internal static string Self {get{return Process.GetCurrentProcess().MainModule.FileName;}}
        internal static Version Version {get{return Assembly.GetExecutingAssembly().GetName().Version;}}
        internal static string InstallRoot {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),ProductName);}}
        internal static string InstalledExe {get{return Path.Combine(InstallRoot,ProductName+".exe");}}
        internal static string StageRoot {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),ProductName,"Installer");}}
        /// <summary>
        /// SYSTEM counts as administrator here, so a SYSTEM run passes every administrator check
        /// below as well.
        /// </summary>
        internal static bool IsAdministrator{get{using(WindowsIdentity id=WindowsIdentity.GetCurrent())return id.IsSystem || new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);}}
        internal static bool IsSystem{get{using(WindowsIdentity id=WindowsIdentity.GetCurrent())return id.IsSystem;}}
        /// <summary>
        /// The install is recognised by path, not by version, so a copy of the same build anywhere
        /// else is still treated as a different image.
        /// </summary>
        internal static bool IsInstalledImage{get{return SamePath(Self,InstalledExe);}}
        /// <summary>
        /// Both paths are expanded to full form first, so relative paths resolve against the
        /// current directory before the case-insensitive comparison.
        /// </summary>
        internal static bool SamePath(string a,string b){return string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Embedded quotes are stripped rather than escaped, so the result is always one quoted
        /// token in the Run and uninstall command lines.
        /// </summary>
        static string Quote(string text){return "\""+text.Replace("\"","")+"\"";}
        /// <summary>
        /// SYSTEM writes to the machine-wide data folder and users to their own local data folder;
        /// every error is swallowed so logging can never abort an install step.
        /// </summary>
        internal static void Log(string message){try{using(WindowsIdentity id=WindowsIdentity.GetCurrent()){string root=Path.Combine(Environment.GetFolderPath(id.IsSystem?Environment.SpecialFolder.CommonApplicationData:Environment.SpecialFolder.LocalApplicationData),ProductName);Directory.CreateDirectory(root);File.AppendAllText(Path.Combine(root,"machine-session.log"),DateTime.UtcNow.ToString("O")+" pid="+Process.GetCurrentProcess().Id+" session="+Process.GetCurrentProcess().SessionId+" user="+id.Name+" "+message+Environment.NewLine);}}catch{}}
        /// <summary>
        /// Accepts either the exact product name or a "RenviRel.lite." product whose description is
        /// the product name; anything else throws.
        /// </summary>
        internal static Version FileVersion(string path){FileVersionInfo fi=FileVersionInfo.GetVersionInfo(path);bool liteProduct=fi.ProductName!=null && fi.ProductName.StartsWith("RenviRel.lite.",StringComparison.OrdinalIgnoreCase) && fi.FileDescription==ProductName;if(fi.ProductName!=ProductName && !liteProduct)throw new InvalidDataException("Unexpected Lite product: "+path);return new Version(fi.FileVersion);}
        /// <summary>
        /// Reads the LZMA header (5 property bytes, then an 8-byte declared length), decodes the
        /// whole engine into memory and compares its SHA-256 with the "Sha256" entry of the
        /// embedded build JSON. It returns 0 or 22; any exception, including a missing resource or
        /// key, is logged and also yields 22.
        /// </summary>
        internal static int Verify(){
            const int malformed=22;
            try{using(Stream payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("RenviRel.Lite.engine.lzma"))using(Stream metadataStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("RenviRel.Lite.engine-build.json"))using(StreamReader reader=new StreamReader(metadataStream)){
                var metadata=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
                byte[] properties=new byte[5],lengthBytes=new byte[8];
                // A short read means the resource is truncated, so it is rejected before any
                // decoding.
                if(payload.Read(properties,0,5)!=5 || payload.Read(lengthBytes,0,8)!=8)return malformed;
                long declared=BitConverter.ToInt64(lengthBytes,0);
                // The declared size must lie between 20,000,000 and 512,000,000 bytes; 19,999,999
                // or a garbage length returns 22 before memory is allocated for decoding.
                if(declared<20000000 || declared>512000000)return malformed;
                using(MemoryStream decoded=new MemoryStream()){
                    Decoder decoder=new Decoder();decoder.SetDecoderProperties(properties);
                    // The compressed input length is the stream length minus the 13 header bytes
                    // already consumed.
                    decoder.Code(payload,decoded,payload.Length-13,declared,null);
                    if(decoded.Length!=declared)return malformed;
                    decoded.Position=0;
                    using(SHA256 sha=SHA256.Create())
                        if(!string.Equals(BitConverter.ToString(sha.ComputeHash(decoded)).Replace("-",""),metadata["Sha256"].ToString(),StringComparison.OrdinalIgnoreCase))return malformed;
                    // These two calls run only after the hash matches; an exception from either is
                    // caught below and reported as 22.
                    LiteSecureAttentionService.Payload();RenviRel.Audio.VirtualMicrophoneDriver.Package();return 0;
                }
            }}catch(Exception error){Log("VERIFY failed: "+error);return malformed;}
        }
        /// <summary>
        /// Returns null when the caller should carry on running in this process, otherwise an exit
        /// code. Switches are tested in order and the first match wins.
        /// </summary>
        internal static int? Dispatch(string[] args){
            Func<string,bool> Has=value=>Array.Exists(args,arg=>string.Equals(arg,value,StringComparison.OrdinalIgnoreCase));
            // Value matches the switch name case-sensitively and returns the following argument,
            // or null when the name is absent or last; for {"--origin-pid","123"} it yields "123".
            Func<string,string> Value=name=>{int at=Array.IndexOf(args,name);return at>=0&&at+1<args.Length?args[at+1]:null;};
            if(Has("/VERIFY"))return Verify();
            // After verifying, returns 40 if the installed EXE is running in any session, since -1
            // matches all sessions; a process whose path this user can't read is not counted.
            if(Has("/SELFTEST")){int verified=Verify();return verified!=0?verified:(InstalledProcessIds(-1).Length==0?0:40);}
            // A missing or non-numeric origin pid becomes 0.
            if(Has("--upgrade-close")){int pid;return LiteWindowMessages.CloseInCurrentSession(Int32.TryParse(Value("--origin-pid"),out pid)?pid:0);}
            if(Has("--machine-launch-user"))return IsAdministrator?LaunchUsers():10;
            if(Has("--machine-silent-install")||Has("--machine-uninstall")){
                // Machine operations run only as SYSTEM from inside the stage root; the trailing
                // separator stops a sibling folder such as "InstallerX" from matching the prefix.
                if(!IsSystem || !Self.StartsWith(StageRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return 10;
                int pid;int.TryParse(Value("--origin-pid"),out pid);string detachedTask=Value("--task-name");
                // Any exception from the operation is logged and mapped to 43; the finally block
                // still removes the detached task.
                try{return Has("--machine-uninstall")?Uninstall(pid):Install(pid);}
                catch(Exception error){Log("FAIL 43 "+error);return 43;}
                finally{if(Has("--detached-task") && detachedTask!=null && detachedTask.StartsWith("RenviRelLite-Setup-",StringComparison.Ordinal))DeleteTask(detachedTask);}
            }
            // The task is waited on only when this process is not the installed EXE; from the
            // installed image it runs detached, since Uninstall later needs exclusive access to
            // that file.
            if(Has("--uninstall")){if(!IsAdministrator)return 10;return StartSystemOperation(true,!IsInstalledImage);}
            if(Has("--portable"))return null;
            // A SYSTEM start without switches goes straight to a waited install.
            if(IsSystem)return StartSystemOperation(false,true);
            if(File.Exists(InstalledExe)){
                // FileVersion throws for a foreign product at the install path, and that exception
                // leaves Dispatch uncaught.
                Version installed=FileVersion(InstalledExe);
                if(IsInstalledImage)return null;
                // Hands off when the installed copy is the same or newer: installed 2.1 and self
                // 2.0 starts the installed EXE and returns 0, while self 2.2 falls through to an
                // upgrade.
                if(installed>=Version){Process.Start(new ProcessStartInfo(InstalledExe,Program.BackgroundStart(args)?"--auto-start-session":"--show"){UseShellExecute=false});return 0;}
            }
            // Without an admin token nothing is installed and null keeps this process running
            // portable.
            if(IsAdministrator)return StartSystemOperation(false,true);
            Log("Portable user route; machine install/update requires an elevated administrator or SYSTEM agent.");
            return null;
        }
        /// <summary>
        /// Refuses an existing reparse point, then replaces the directory ACL with a protected one
        /// owned by Administrators: SYSTEM and Administrators get full control, Users read and
        /// execute, all inherited by child files and folders.
        /// </summary>
        internal static void SecureDirectory(string path){
            if(Directory.Exists(path) && (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Installer refuses a reparse directory: "+path);
            Directory.CreateDirectory(path);DirectorySecurity ds=new DirectorySecurity();ds.SetAccessRuleProtection(true,false);ds.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
            foreach(WellKnownSidType sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.BuiltinUsersSid})ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),sid==WellKnownSidType.BuiltinUsersSid?FileSystemRights.ReadAndExecute:FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            new DirectoryInfo(path).SetAccessControl(ds);
        }
        /// <summary>
        /// Stages through three secured levels (parent, stage root, a per-run GUID folder) so each
        /// run gets a new, empty, locked-down folder. The copy is rejected with 16 unless hash and
        /// version match the running image.
        /// </summary>
        static int StartSystemOperation(bool uninstall,bool wait){
            if(!IsAdministrator)return 10;try{
                SecureDirectory(Path.GetDirectoryName(StageRoot));SecureDirectory(StageRoot);string staged,task,arguments;
                string stage=Path.Combine(StageRoot,Guid.NewGuid().ToString("N"));SecureDirectory(stage);
                staged=Path.Combine(stage,"RenviRelLite.Setup.exe");File.Copy(Self,staged,false);if(Hash(Self)!=Hash(staged)||FileVersion(staged)!=Version)return 16;
                task="RenviRelLite-Setup-"+Guid.NewGuid().ToString("N");
                // For example "--machine-silent-install --origin-pid 1234 --task-name
                // RenviRelLite-Setup-<guid>", with " --detached-task" appended only when not
                // waiting.
                arguments=(uninstall?"--machine-uninstall":"--machine-silent-install")+" --origin-pid "+Process.GetCurrentProcess().Id+" --task-name "+task+(wait?"":" --detached-task");
                return RunTask(task,staged,arguments,null,0,wait);
            }catch(Exception error){Log("SYSTEM dispatch failed: "+error);return 43;}
        }
        /// <summary>
        /// Uppercase hex without dashes, so results compare by plain string equality.
        /// </summary>
        internal static string Hash(string path){using(FileStream s=File.OpenRead(path))using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","");}
        /// <summary>
        /// With sid null the task runs as SYSTEM at highest level and is started with Run; with a
        /// sid it runs with that user's interactive token at limited level and is started in the
        /// given session through RunEx. Returns the task's result when waiting, 0 when not, or 41
        /// on timeout.
        /// </summary>
        static int RunTask(string name,string executable,string arguments,string sid,int session,bool wait){
            object service=null,root=null,definition=null,action=null,registered=null,running=null;
            try{
                service=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service",true));
                ((dynamic)service).Connect();
                root=((dynamic)service).GetFolder("\\");
                definition=((dynamic)service).NewTask(0);
                dynamic d=definition;
                d.Principal.UserId=sid??"SYSTEM";
                d.Principal.LogonType=sid==null?TaskLogonServiceAccount:TaskLogonInteractiveToken;
                d.Principal.RunLevel=sid==null?TaskRunLevelHighest:TaskRunLevelLua;
                d.Settings.Hidden=true;
                d.Settings.Enabled=true;
                d.Settings.AllowDemandStart=true;
                d.Settings.DisallowStartIfOnBatteries=false;
                d.Settings.StopIfGoingOnBatteries=false;
                d.Settings.ExecutionTimeLimit="PT5M";
                action=d.Actions.Create(0);
                dynamic exec=action;
                exec.Path=executable;
                exec.Arguments=arguments;
                exec.WorkingDirectory=Path.GetDirectoryName(executable);
                // TaskCreate only creates, so a name that already exists would fail; the GUID
                // suffixes keep names unique.
                registered=((dynamic)root).RegisterTaskDefinition(name,definition,TaskCreate,sid??"SYSTEM",null,sid==null?TaskLogonServiceAccount:TaskLogonInteractiveToken,null);
                running=sid!=null?((dynamic)registered).RunEx(null,TaskRunUseSessionId,session,null):((dynamic)registered).Run(null);
                Log("Task started: " + name + ", system=" + (sid == null) + ", targetSession=" + session);
                if(!wait)return 0;
                Stopwatch timeout=Stopwatch.StartNew();
                // Polls every 200 ms for up to 180 seconds; the LastRunTime year check keeps a
                // task that has not yet recorded a run from being taken as finished, and
                // LastTaskResult then becomes the return value.
                while(timeout.ElapsedMilliseconds<180000){Thread.Sleep(200);if((int)((dynamic)registered).State!=TaskStateRunning&&((DateTime)((dynamic)registered).LastRunTime).Year>=2020){int result=(int)((dynamic)registered).LastTaskResult;Log("Task completed: " + name + ", result=" + result);return result;}}
                return 41;
            }finally{
                // User-session tasks and waited tasks are deleted here. A detached SYSTEM task
                // stays registered and deletes itself through Dispatch's finally block, which only
                // removes names starting with "RenviRelLite-Setup-".
                if(sid!=null || wait){try{if(root!=null)((dynamic)root).DeleteTask(name,0);}catch{}}
                // COM objects are released in reverse order of creation, whether the task
                // succeeded or threw.
                foreach(object c in new object[]{running,registered,action,definition,root,service}) if(c!=null && Marshal.IsComObject(c)) Marshal.FinalReleaseComObject(c);
            }
        }
        /// <summary>
        /// Best-effort removal: every failure, including an unregistered scheduler, is swallowed.
        /// </summary>
        static void DeleteTask(string task){
            object service=null;object root=null;
            try{
                service=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                ((dynamic)service).Connect();root=((dynamic)service).GetFolder("\\");((dynamic)root).DeleteTask(task,0);
            }catch{}
            finally{if(root!=null && Marshal.IsComObject(root))Marshal.FinalReleaseComObject(root);if(service!=null && Marshal.IsComObject(service))Marshal.FinalReleaseComObject(service);}
        }
        /// <summary>
        /// A negative session matches all sessions; processes are selected by name and then by
        /// exact module path, and those whose module cannot be read or that exit mid-check are
        /// skipped.
        /// </summary>
        internal static int[] InstalledProcessIds(int session){
            List<int> ids=new List<int>();
            foreach(Process p in Process.GetProcessesByName(ProductName))using(p){try{if((session<0 || p.SessionId==session) && !p.HasExited && SamePath(p.MainModule.FileName,InstalledExe))ids.Add(p.Id);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}}
            return ids.ToArray();
        }
        /// <summary>
        /// Runs --upgrade-close once per distinct session holding a UI process, as that session's
        /// user, then waits up to 45 seconds for every target to exit. A missing user SID or a
        /// nonzero task result returns false at once; with no UI processes it returns true
        /// immediately.
        /// </summary>
        static bool CloseExisting(int origin){
            List<LiteWindowMessages.Target> uiProcesses=LiteWindowMessages.FindUiProcesses(origin);
            foreach(int session in uiProcesses.Select(target=>target.Session).Distinct()){
                string sid=LiteUserSession.UserSid(session);
                if(string.IsNullOrEmpty(sid))return false;
                string task="RenviRelLite-Close-"+Guid.NewGuid().ToString("N");
                string arguments="--upgrade-close --origin-pid "+origin;
                if(RunTask(task,Self,arguments,sid,session,true)!=0)return false;
            }
            Stopwatch wait=Stopwatch.StartNew();
            while(wait.ElapsedMilliseconds<45000){
                bool remaining=false;
                foreach(LiteWindowMessages.Target target in uiProcesses)
                    try{using(Process p=Process.GetProcessById(target.Pid))if(!p.HasExited && p.StartTime.ToUniversalTime().Ticks==target.Started)remaining=true;}catch(ArgumentException){}catch(InvalidOperationException){}
                if(!remaining){Log("Old user UI exited gracefully VERIFIED");return true;}
                Thread.Sleep(200);
            }
            Log("FAIL 40 old UI did not exit; no replacement performed");return false;
        }
        /// <summary>
        /// Only IO and access errors are retried, every 250 ms until the time limit; anything else,
        /// or a failure after the limit, is rethrown. Logging happens on attempts 1, 10, 20 and so
        /// on.
        /// </summary>
        internal static void Retry(Action action,int seconds=45){Stopwatch s=Stopwatch.StartNew();int n=0;while(true)try{action();break;}catch(Exception exception){if((exception is IOException||exception is UnauthorizedAccessException)&&s.ElapsedMilliseconds<seconds*1000){if(++n==1||n%10==0)Log("File readiness retry "+n+": "+exception.Message);Thread.Sleep(250);}else throw;}}
        internal static void WaitExclusive(string path){
            if(!File.Exists(path))return;
            Stopwatch stable=Stopwatch.StartNew();
            // Any failed exclusive open restarts the stopwatch, so the file must stay openable
            // with no sharing for two unbroken seconds within the 45-second retry window.
            Retry(()=>{try{using(new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}catch{stable.Restart();throw;}if(stable.ElapsedMilliseconds<2000)throw new IOException("Waiting for stable exclusive EXE readiness");});
            Log("Exclusive installed EXE readiness VERIFIED");
        }
        /// <summary>
        /// The order matters: verify, refuse a downgrade with 17, stage and check a copy, close old
        /// UI, wait for exclusive access, swap the EXE, then configure service, firewall, registry,
        /// shortcuts and drivers, and finally launch the users' sessions.
        /// </summary>
        static int Install(int origin){
            Log("SYSTEM silent install begin, version="+Version);int verified=Verify();if(verified!=0)return verified;
            if(File.Exists(InstalledExe) && FileVersion(InstalledExe)>Version)return 17;
            // The pending copy sits in the install folder itself, so the later Replace or Move
            // stays on one volume.
            SecureDirectory(InstallRoot);string staged=Path.Combine(InstallRoot,".pending-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Self,staged,false);
            // On any exception the secure attention service is recovered and users are relaunched
            // if an installed EXE remains, then the error is rethrown for Dispatch to map to 43;
            // the pending copy is always deleted.
            try{
                using(LiteNativeEngineDeployment nativeDeployment=new LiteNativeEngineDeployment()){
                    if(Hash(staged)!=Hash(Self) || FileVersion(staged)!=Version)return 16;
                    if(!CloseExisting(origin))return 40;
                    WaitExclusive(InstalledExe);
                    // Replace swaps an existing EXE, Move handles a first install, and both are
                    // retried while the file is briefly locked.
                    Retry(()=>{if(File.Exists(InstalledExe))File.Replace(staged,InstalledExe,null);else File.Move(staged,InstalledExe);});
                    LiteSecureAttentionService.Install(nativeDeployment.Install);
                    RenviRel.Local.LocalFirewall.Configure(InstalledExe,ProductName,Log);
                    // The 64-bit registry view makes the values land in the native hive even from
                    // a 32-bit process; an HKLM Run value applies to every user who logs on.
                    using(RegistryKey hk=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64),machineRun=hk.CreateSubKey(RunKey)){machineRun.SetValue(RunValueName,Quote(InstalledExe)+" --auto-start-session");
                    // Integer entries are written as DWORD; EstimatedSize is in kilobytes, so a
                    // 52,428,800-byte EXE records 51200.
                    using(RegistryKey key=hk.CreateSubKey(UninstallKey)){Dictionary<string,object> values=new Dictionary<string,object>{{"DisplayName",ProductName},{"DisplayVersion",Version.ToString(3)},{"Publisher","RenviRel"},{"InstallLocation",InstallRoot},{"DisplayIcon",InstalledExe},{"UninstallString",Quote(InstalledExe)+" --uninstall"},{"QuietUninstallString",Quote(InstalledExe)+" --uninstall /VERYSILENT"},{"NoModify",1},{"NoRepair",1},{"EstimatedSize",(int)(new FileInfo(InstalledExe).Length/1024)}};foreach(var i in values){if(i.Value is int)key.SetValue(i.Key,i.Value,RegistryValueKind.DWord);else key.SetValue(i.Key,i.Value);}}}
                    WriteShortcuts(false);
                    RenviRel.Audio.VirtualMicrophoneDriver.AutomaticInstallation drivers=RenviRel.Audio.VirtualMicrophoneDriver.PrepareAutomatic(Log);
                    try{
                        // Result 20, no logged-in user, is accepted because the Run value starts
                        // the app at the next logon; any other nonzero launch status aborts before
                        // the driver step.
                        int launched=LaunchUsers();if(launched!=0 && launched!=20)return launched;
                        if(drivers!=null)Log("VB-CABLE component result="+drivers.Complete()+"; main installation/user launch preserved.");
                        Log("SUCCESS machine install "+Version+", interactive launch="+launched);return 0;
                    }finally{if(drivers!=null)drivers.Dispose();}
                }
            }catch{LiteSecureAttentionService.Recover();if(File.Exists(InstalledExe))try{LaunchUsers();}catch{}throw;}
            finally{if(File.Exists(staged))File.Delete(staged);}
        }
        /// <summary>
        /// Launches only in sessions that have no installed process running, each with a fresh
        /// ready id; the first nonzero launch status is returned and later sessions are left
        /// unlaunched.
        /// </summary>
        static int LaunchUsers(){List<int> sessions=LiteUserSession.ActiveSessions();if(sessions.Count==0){Log("No logged-in user; all-users HKLM Run handles next login");return 20;}foreach(int session in sessions)if(InstalledProcessIds(session).Length==0){string readyId=Guid.NewGuid().ToString("N");int pid,status=LiteUserSession.LaunchAsUser(session,InstalledExe,"--auto-start-session --tray-ready-id "+readyId,readyId,out pid);if(status!=0)return status;}return 0;}
        /// <summary>
        /// Writes or removes the same two links, in the all-users Start menu Programs folder and on
        /// the all-users desktop; removal skips links that are absent.
        /// </summary>
        static void WriteShortcuts(bool remove){string menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),"Programs",ProductName+".lnk"),desk=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),ProductName+".lnk");foreach(string link in new[]{menu,desk}){if(remove){if(File.Exists(link))File.Delete(link);continue;}object shell=null,s=null;try{shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));dynamic wsh=shell;s=wsh.CreateShortcut(link);dynamic sc=s;sc.TargetPath=InstalledExe;sc.WorkingDirectory=InstallRoot;sc.Description=ProductName;sc.IconLocation=InstalledExe+",0";sc.Save();}finally{if(s!=null&&Marshal.IsComObject(s))Marshal.FinalReleaseComObject(s);if(shell!=null&&Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);}}}
        /// <summary>
        /// Closes UI first and returns 40 if that fails, then removes service, firewall rule and
        /// native engine before deleting the EXE, links, Run value and uninstall key. The install
        /// folder is deleted only when empty, and per-user data is not touched.
        /// </summary>
        static int Uninstall(int origin){
            Log("SYSTEM silent uninstall begin");if(!CloseExisting(origin))return 40;
            LiteSecureAttentionService.Remove();RenviRel.Local.LocalFirewall.Remove(ProductName,Log);
            LiteNativeEngineDeployment.Remove();
            WaitExclusive(InstalledExe);Retry(delegate {if(File.Exists(InstalledExe))File.Delete(InstalledExe);});WriteShortcuts(true);
            using(RegistryKey hk=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)){using(RegistryKey run=hk.OpenSubKey(RunKey,true))if(run!=null)run.DeleteValue(RunValueName,false);hk.DeleteSubKeyTree(UninstallKey,false);if(Directory.Exists(InstallRoot)&&!Directory.EnumerateFileSystemEntries(InstallRoot).Any())Directory.Delete(InstallRoot);Log("SUCCESS uninstall; per-user identity/data preserved");return 0;}
        }
    }
}

/*
 * Installs, upgrades and removes a Windows service that runs this executable, using sc.exe and
 * ServiceController. Install copies the pinned engine files and the running executable into a
 * fresh stage directory and verifies them. It then stops any existing service, moves the old
 * ServiceTrust.Root aside, moves the stage into its place, registers the service and starts it. If
 * any step fails, the catch block undoes only the steps that completed. Uninstall stops the
 * service, disables the guard for a recorded owner and deletes the registration. Both paths delete
 * files through RemoveOwnedFiles, which removes only the pinned file names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using Dalneto.Desktop.Services;

namespace Dalneto.NetworkService;

static class ServiceInstallation
{
    /// <summary>
    /// Level 0 asks for the process-info form of the status, which ServiceStatus mirrors so that
    /// the host process id can be read from it.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool QueryServiceStatusEx(IntPtr service,int level,out ServiceStatus status,uint length,out uint needed);
    static void RequireAdministrator(){using var identity=WindowsIdentity.GetCurrent();if(!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException();}
    /// <summary>
    /// Each argument goes through ArgumentList, so it is quoted on its own. An exit code other than
    /// zero, or no exit within 30 seconds, throws.
    /// </summary>
    static void Sc(params string[]arguments)
    {
        var start=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe")){UseShellExecute=false,CreateNoWindow=true};
        foreach(string argument in arguments)start.ArgumentList.Add(argument);
        using var process=Process.Start(start)??throw new IOException();
        if(!process.WaitForExit(30000)||process.ExitCode!=0)throw new IOException("Service configuration failed");
    }
    static ServiceController? Existing()=>ServiceController.GetServices().FirstOrDefault(s=>s.ServiceName=="WelvifenNetworkService");
    /// <summary>
    /// The owning process is captured before stopping. After the service reports Stopped, the code
    /// also waits up to 30 seconds for that process to exit. A Pid of 0, or a process that has
    /// already exited (ArgumentException), leaves owner null, and that wait is skipped.
    /// </summary>
    static void Stop(ServiceController service)
    {
        if(service.Status==ServiceControllerStatus.Stopped)return;
        Process? owner=null;
        if(QueryServiceStatusEx(service.ServiceHandle.DangerousGetHandle(),0,out var status,(uint)Marshal.SizeOf<ServiceStatus>(),out _)&&status.Pid!=0)
            try{owner=Process.GetProcessById(checked((int)status.Pid));}catch(ArgumentException){}
        using(owner)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));
            if(owner!=null&&!owner.WaitForExit(30000))throw new IOException("Service process did not exit");
        }
    }
    internal static void Install()
    {
        RequireAdministrator();
        var source=Path.GetFullPath(AppContext.BaseDirectory);
        ServiceTrust.NoLinks(source);ServiceTrust.Verify(source,ServiceTrust.Pins.Engines);
        var runningExe=Environment.ProcessPath??throw new IOException();
        var candidateVersion=typeof(Program).Assembly.GetName().Version!;
        var installedExe=Path.Combine(ServiceTrust.Root,"Welvifen.NetworkService.exe");
        if(File.Exists(installedExe)&&Version.TryParse(FileVersionInfo.GetVersionInfo(installedExe).FileVersion,out var installedVersion)&&installedVersion>candidateVersion)throw new IOException("Service downgrade denied");
        // Both names are siblings of Root ending in a 32-hex-digit Guid, which is the only form
        // RemoveOwnedFiles accepts besides Root itself.
        var stage=ServiceTrust.Root+".stage-"+Guid.NewGuid().ToString("N");
        var backup=ServiceTrust.Root+".previous-"+Guid.NewGuid().ToString("N");
        ServiceTrust.ProtectDirectory(stage);ServiceTrust.ProtectDirectory(ServiceTrust.StateRoot);
        using var existing=Existing();
        // These flags record how far the swap got, so the catch block reverses only completed
        // moves.
        bool wasRunning=existing?.Status==ServiceControllerStatus.Running;bool movedCurrent=false;bool installedNew=false;
        try
        {
            foreach(var relative in ServiceTrust.Pins.Engines.Keys.Append("Welvifen.NetworkService.exe"))
            {
                var target=Path.Combine(stage,relative);Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrite is false, so a file already in the new stage fails the copy. The
                // service binary is taken from the running process path, not from source.
                File.Copy(relative=="Welvifen.NetworkService.exe"?runningExe:Path.Combine(source,relative),target,false);
            }
            ServiceTrust.Verify(stage,ServiceTrust.Pins.Engines);
            if(existing!=null)Stop(existing);
            ServiceTrust.NoLinks(ServiceTrust.Root);
            // The old root is kept as a backup until the new service is running, so a failure can
            // restore it.
            if(Directory.Exists(ServiceTrust.Root)){Directory.Move(ServiceTrust.Root,backup);movedCurrent=true;}
            Directory.Move(stage,ServiceTrust.Root);installedNew=true;
            var binary="\""+installedExe+"\"";
            if(existing==null)Sc("create","WelvifenNetworkService","binPath=",binary,"start=","auto","DisplayName=","Welvifen Network Service");
            else Sc("config","WelvifenNetworkService","binPath=",binary,"start=","auto");
            Sc("description","WelvifenNetworkService","Welvifen TUN and connection protection. The desktop app runs without administrator rights.");
            using var service=new ServiceController("WelvifenNetworkService");
            service.Start();service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(20));
        }
        catch
        {
            using var installedService=Existing();
            if(installedService!=null)Stop(installedService);
            // The new files go back to stage, where finally deletes them, before the backup is
            // moved back into Root.
            if(installedNew&&Directory.Exists(ServiceTrust.Root))Directory.Move(ServiceTrust.Root,stage);
            if(movedCurrent)Directory.Move(backup,ServiceTrust.Root);
            // A registration created by this run is deleted. An older service is restarted only if
            // it was running beforehand.
            if(existing==null){if(installedService!=null)Sc("delete","WelvifenNetworkService");}
            else if(wasRunning)
            {
                using var old=Existing();old?.Start();
                old?.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(20));
            }
            throw;
        }
        finally{if(Directory.Exists(stage))RemoveOwnedFiles(stage);}
        // The backup is deleted only after the new service reached Running.
        if(movedCurrent)RemoveOwnedFiles(backup);
    }
    internal static void Uninstall()
    {
        RequireAdministrator();using var service=Existing();
        if(service==null)return;
        Stop(service);
        // When an owner is recorded, its AppId is passed to ServiceTrust.Identity before the guard
        // for its root is disabled.
        var owner=ServiceHost.LoadOwner();
        if(owner!=null)
        {
            ServiceTrust.Identity(owner.AppId);
            new WindowsGuard(owner.Root,ServiceTrust.Root).Disable();
        }
        Sc("delete","WelvifenNetworkService");RemoveOwnedFiles(ServiceTrust.Root);
        // State files are deleted by name, each checked by NoLinks first. StateRoot is removed
        // only when empty, so any other file keeps it.
        foreach(var name in new[]{"guard.json","guard.json.tmp","last-error.json"})
        {
            var path=Path.Combine(ServiceTrust.StateRoot,name);ServiceTrust.NoLinks(path);if(File.Exists(path))File.Delete(path);
        }
        if(Directory.Exists(ServiceTrust.StateRoot)&&!Directory.EnumerateFileSystemEntries(ServiceTrust.StateRoot).Any())Directory.Delete(ServiceTrust.StateRoot);
    }
    /// <summary>
    /// Any path other than Root must be Root plus ".previous-" (10 characters) or ".stage-" (7
    /// characters), followed by a Guid in N format. Any other path throws before anything is
    /// deleted.
    /// </summary>
    static void RemoveOwnedFiles(string root)
    {
        var full=Path.GetFullPath(root);
        if(full!=ServiceTrust.Root)
        {
            var suffix=full.StartsWith(ServiceTrust.Root+".previous-",StringComparison.Ordinal)?full[(ServiceTrust.Root.Length+10)..]:full.StartsWith(ServiceTrust.Root+".stage-",StringComparison.Ordinal)?full[(ServiceTrust.Root.Length+7)..]:"";
            if(!Guid.TryParseExact(suffix,"N",out _))throw new IOException();
        }
        ServiceTrust.NoLinks(full);
        foreach(var relative in ServiceTrust.Pins.Engines.Keys.Append("Welvifen.NetworkService.exe"))
        {
            var path=Path.Combine(full,relative);ServiceTrust.NoLinks(path);if(File.Exists(path))File.Delete(path);
            // Walks up from each deleted file, removing empty directories beneath full but never
            // full itself. full is checked separately once all files are gone.
            for(var parent=Path.GetDirectoryName(path);parent!=null&&parent.StartsWith(full,StringComparison.Ordinal)&&parent!=full;parent=Path.GetDirectoryName(parent))
                if(Directory.Exists(parent)&&!Directory.EnumerateFileSystemEntries(parent).Any())Directory.Delete(parent);
        }
        if(Directory.Exists(full)&&!Directory.EnumerateFileSystemEntries(full).Any())Directory.Delete(full);
    }
    /// <summary>
    /// Nine uint fields in sequence, with Pid eighth, so the native call writes the process id into
    /// Pid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ServiceStatus{public uint Type,State,Controls,Win32Exit,ServiceExit,Checkpoint,Wait,Pid,Flags;}
}
/// <summary>
/// Engines keys are relative paths that drive both copying and deletion. Its values are passed to
/// ServiceTrust.Verify.
/// </summary>
internal sealed record ServicePins(Dictionary<string,string> Client,Dictionary<string,string> Engines);

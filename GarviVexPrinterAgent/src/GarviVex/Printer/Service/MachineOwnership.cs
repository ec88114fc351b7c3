using System.Security.AccessControl;
using System.Security.Principal;

namespace GarviVex.Printer.Service;

/// <summary>
/// Holds the machine-wide printing mutex until disposed, so the service's children and direct
/// printing never write to a queue at the same time.
/// </summary>
internal sealed class MachineOwnership(Mutex mutex) : IDisposable
{
    const string Name = @"Global\GarviVex.PrinterAgent.Ownership";
    public static MachineOwnership Acquire()
    {
        // Users get synchronize and modify only, so whoever creates the mutex first, a user may
        // wait on it and release it but never change its ACL.
        var security = new MutexSecurity(); security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
        // An existing mutex is opened with just the rights a user holds, since creating asks for
        // full control.
        var mutex = MutexAcl.TryOpenExisting(Name, MutexRights.Synchronize | MutexRights.Modify, out var existing) ? existing : MutexAcl.Create(false, Name, out _, security);
        // An abandoned mutex is still acquired by this wait: its owner died, not the lock.
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        return new MachineOwnership(mutex);
    }
    public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
}

/*
 * Keeps the service's machine-wide state: a per-machine GUID and a DPAPI-protected binding under a
 * ProgramData folder, plus settings under an HKLM registry key. The constructor checks the storage
 * paths first, creates machine.json once, then loads binding.bin if it exists. Save and Disable
 * keep the in-memory Binding and the file in step. SecureDirectory replaces the ACLs on the parent
 * folder, the service folder and the registry key, then checks the paths again.
 * ValidateInstallPath requires the running executable to sit under Program Files in folders that
 * no other account can modify.
 */
using System.Security.Principal;
using GarviVex.Printer.Core;

namespace GarviVex.Printer.Service;

internal sealed class MachineStore
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviVex", "PrinterAgent");
    public const string ServiceName = "GarviVexPrinterAgent";
    private readonly string bindingFile = Path.Combine(Root, "binding.bin");
    /// <summary>
    /// Null until binding.bin is loaded or Save runs, and null again after Disable.
    /// </summary>
    public Binding? Binding { get; private set; }
    public Guid MachineId { get; }
    public MachineStore()
    {
        // Runs before any file is read or created, so a reparse point or foreign-owned folder
        // throws IOException instead of being followed.
        ValidateProtectedPaths();
        // The GUID is generated only when machine.json is absent, so later runs read back the same
        // machine ID.
        var machineFile = Path.Combine(Root, "machine.json"); if (!File.Exists(machineFile)) ReceiptJournal.WriteDurable(machineFile, Guid.NewGuid(), true);
        MachineId = System.Text.Json.JsonSerializer.Deserialize<Guid>(File.ReadAllText(machineFile));
        // Decrypts with LocalMachine scope and no extra entropy; a decrypt or JSON failure
        // propagates out of the constructor.
        if (File.Exists(bindingFile)) Binding = System.Text.Json.JsonSerializer.Deserialize<Binding>(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(bindingFile), null, System.Security.Cryptography.DataProtectionScope.LocalMachine))!;
    }
    /// <summary>
    /// Writes the protected bytes to binding.bin.tmp with WriteThrough and Flush(true) before
    /// File.Move overwrites binding.bin. A crash mid-write leaves the previous file intact, and
    /// Binding changes only after the move succeeds.
    /// </summary>
    public void Save(Binding binding) { var tmp = bindingFile + ".tmp"; var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(binding), null, System.Security.Cryptography.DataProtectionScope.LocalMachine); using (var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)) { f.Write(protectedBytes); f.Flush(true); } File.Move(tmp,bindingFile,true); Binding=binding; }
    public void Disable() { Binding = null; if (File.Exists(bindingFile)) File.Delete(bindingFile); }
    /// <summary>
    /// Enabled returns true only for an int value of 1; a missing key or value yields false.
    /// </summary>
    public static void SetEnabled() { using var key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\GarviVex\PrinterAgent"); key.SetValue("Enabled",1,Microsoft.Win32.RegistryValueKind.DWord); }
    /// <summary>
    /// Yields null when the key or value is missing or the value is not a string.
    /// </summary>
    public static string? FloristOperatorSid=>Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GarviVex\PrinterAgent","FloristOperatorSid",null) as string;
    public static bool Enabled()=>Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\GarviVex\PrinterAgent","Enabled",0) is int v && v==1;
    public static void SecureDirectory()
    {
        // Parent folder ACL: Administrators own it, SYSTEM and Administrators get full control,
        // authenticated users get read and execute. With no inheritance flags, these rules cover
        // the folder itself only.
        var parent=new DirectoryInfo(Path.GetDirectoryName(Root)!); var acl=new System.Security.AccessControl.DirectorySecurity(); SecurityIdentifier system=new(WellKnownSidType.LocalSystemSid,null); SecurityIdentifier admins=new(WellKnownSidType.BuiltinAdministratorsSid,null); acl.SetOwner(admins);
        // Blocks inheritance from above and discards the inherited rules rather than copying them.
        acl.SetAccessRuleProtection(true,false);
        foreach (var sid in new[]{system,admins}) acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),System.Security.AccessControl.FileSystemRights.ReadAndExecute,System.Security.AccessControl.AccessControlType.Allow));
        // An existing parent is checked for reparse points and owner before its ACL is
        // overwritten; a new one is created with the ACL. SetAccessControl applies in both cases.
        if(parent.Exists)ValidateDirectory(parent.FullName);else parent.Create(acl); parent.SetAccessControl(acl);
        var serviceAcl=new System.Security.AccessControl.DirectorySecurity();
        serviceAcl.SetOwner(admins);serviceAcl.SetAccessRuleProtection(true,false);
        var inherit=System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit;
        // The service folder grants full control, inherited by subfolders and files, to SYSTEM,
        // Administrators and the service's virtual account. Translate throws if that account
        // cannot be resolved.
        foreach (var sid in new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),(SecurityIdentifier)new NTAccount(@"NT SERVICE\"+ServiceName).Translate(typeof(SecurityIdentifier))}) serviceAcl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,System.Security.AccessControl.FileSystemRights.FullControl,inherit,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));
        var rootDirectory=new DirectoryInfo(Root);if(rootDirectory.Exists)ValidateDirectory(Root);else rootDirectory.Create(serviceAcl);rootDirectory.SetAccessControl(serviceAcl);
        using var registry=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\GarviVex\PrinterAgent");
        var registrySecurity=new System.Security.AccessControl.RegistrySecurity();registrySecurity.SetOwner(admins);registrySecurity.SetAccessRuleProtection(true,false);
        // These rules apply to the key only. Authenticated users then get ExecuteKey, which is
        // read access, so Enabled and FloristOperatorSid stay readable.
        foreach(var sid in new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),(SecurityIdentifier)new NTAccount(@"NT SERVICE\"+ServiceName).Translate(typeof(SecurityIdentifier))})registrySecurity.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(sid,System.Security.AccessControl.RegistryRights.FullControl,System.Security.AccessControl.InheritanceFlags.None,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));
        registrySecurity.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),System.Security.AccessControl.RegistryRights.ExecuteKey,System.Security.AccessControl.AccessControlType.Allow));
        registry.SetAccessControl(registrySecurity);ValidateProtectedPaths();
    }
    internal static void ValidateProtectedPaths()
    {
        // Walks from Root up to the drive root, and any reparse point on the way throws.
        for(var d=new DirectoryInfo(Root);d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("UNTRUSTED_SERVICE_PATH");
        ValidateDirectory(Path.GetDirectoryName(Root)!);ValidateDirectory(Root);
        // Entries that do not exist are skipped; only existing ones must not be reparse points.
        foreach(var path in new[]{Path.Combine(Root,"binding.bin"),Path.Combine(Root,"binding.bin.tmp"),Path.Combine(Root,"machine.json"),Path.Combine(Root,"jobs"),Path.Combine(Root,"pending-test.json")})
            if(Path.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("UNTRUSTED_SERVICE_PATH");
    }
    private static void ValidateDirectory(string path)
    {
        var d=new DirectoryInfo(path);if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("UNTRUSTED_SERVICE_PATH");
        var owner=(SecurityIdentifier)d.GetAccessControl().GetOwner(typeof(SecurityIdentifier))!;
        var service=(SecurityIdentifier)new NTAccount(@"NT SERVICE\"+ServiceName).Translate(typeof(SecurityIdentifier));
        // The owner must be SYSTEM, Administrators or the service's own account SID.
        if(!owner.IsWellKnown(WellKnownSidType.LocalSystemSid)&&!owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)&&owner!=service)throw new IOException("UNTRUSTED_SERVICE_OWNER");
    }
    internal static void ValidateInstallPath()
    {
        var programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);var image=Path.GetFullPath(Environment.ProcessPath!);
        if((File.GetAttributes(image)&FileAttributes.ReparsePoint)!=0)throw new IOException("UNTRUSTED_SERVICE_IMAGE_PATH");
        // The trailing backslash stops a sibling folder such as "C:\Program FilesX\..." from
        // matching "C:\Program Files".
        if(!image.StartsWith(programFiles.TrimEnd('\\')+@"\",StringComparison.OrdinalIgnoreCase))throw new IOException("SERVICE_REQUIRES_PROGRAM_FILES");
        ValidateImageAcl(new FileInfo(image).GetAccessControl());
        // Stops once the path is shorter than Program Files. For C:\Program Files\GarviVex\Agent
        // it checks Agent, GarviVex and Program Files, then stops before C:\.
        for(var d=new DirectoryInfo(Path.GetDirectoryName(image)!);d!=null&&d.FullName.Length>=programFiles.Length;d=d.Parent)
        { if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("UNTRUSTED_SERVICE_IMAGE_PATH"); ValidateImageAcl(d.GetAccessControl()); }
    }
    private static void ValidateImageAcl(System.Security.AccessControl.FileSystemSecurity acl)
    {
        // The owner and any account granted modify rights must be SYSTEM, Administrators or
        // TrustedInstaller.
        var installer=(SecurityIdentifier)new NTAccount(@"NT SERVICE\TrustedInstaller").Translate(typeof(SecurityIdentifier)); bool Trusted(SecurityIdentifier sid)=>sid.IsWellKnown(WellKnownSidType.LocalSystemSid)||sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)||sid==installer;
        if(!Trusted((SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier))!))throw new IOException("USER_OWNED_SERVICE_IMAGE_PATH");
        // Explicit and inherited Allow rules for any other SID fail if they grant create, append,
        // delete, delete-children, change-permissions or take-ownership. InheritOnly rules are
        // ignored because they apply only to children, and Deny rules are never examined.
        foreach(System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))
            if(rule.AccessControlType==System.Security.AccessControl.AccessControlType.Allow&&!Trusted((SecurityIdentifier)rule.IdentityReference)&&(rule.FileSystemRights&(System.Security.AccessControl.FileSystemRights.CreateFiles|System.Security.AccessControl.FileSystemRights.AppendData|System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles|System.Security.AccessControl.FileSystemRights.Delete|System.Security.AccessControl.FileSystemRights.ChangePermissions|System.Security.AccessControl.FileSystemRights.TakeOwnership))!=0 && (rule.PropagationFlags&System.Security.AccessControl.PropagationFlags.InheritOnly)==0)throw new IOException("USER_WRITABLE_SERVICE_IMAGE_PATH");
    }
}

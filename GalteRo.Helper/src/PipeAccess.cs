using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalteRo.Service;

/// <summary>
/// Серверный конец pipe «GalteRoHelper»: открыть его может только пользователь с SID из --sid
/// (и LocalSystem).
/// </summary>
public sealed class PipeAccess(SecurityIdentifier sid)
{
    public const string PipeName = "GalteRoHelper";

    public NamedPipeServerStream Create()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // One instance: the service talks to one client at a time.
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}

// Stand-in for System.Management.Instrumentation.dll (WMI provider extensions), which Mono does not
// have: DefaultManagementInstaller, the installer of the project's WMI provider classes (their
// attributes and InstrumentationException are in System.Core). There is no WMI provider host here,
// so it registers nothing.
using System.Configuration.Install;

namespace System.Management.Instrumentation
{
    public class DefaultManagementInstaller : Installer { }
}

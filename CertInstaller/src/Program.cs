/*
 * Starts the certificate installer form after turning the /installall and /removeall switches,
 * matched case-insensitively anywhere in the arguments, into public flags; it also offers an
 * administrator-rights check.
 */
using System.Security.Principal;

namespace CertInstaller;

internal static class Program
{
    public static bool _InstallAll;
    public static bool _RemoveAll;

    [STAThread]
    static void Main(string[] args)
    {
        _InstallAll = args.Any(a => a.Equals("/installall", StringComparison.OrdinalIgnoreCase));
        _RemoveAll = args.Any(a => a.Equals("/removeall", StringComparison.OrdinalIgnoreCase));

        Application.EnableVisualStyles();
        Application.Run(new IranCertInstaller());
    }

    public static bool IsRunningAsAdministrator()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }
}

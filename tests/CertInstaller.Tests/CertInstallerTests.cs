using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace CertInstaller.Tests;

/// <summary>
/// Serves the repository's stubs/ folder at the stand-in download server's address.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public const string ListUri = "http://127.0.0.1:8731/certlist/certList.xml";

    private readonly HttpListener _listener = new();
    private readonly string _root;

    public StandInServer()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up from the test output folder until a parent holds stubs, so the folder is found
        // from any build output depth.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent!;
        _root = Path.Combine(directory.FullName, "stubs");

        _listener.Prefixes.Add("http://127.0.0.1:8731/");
        _listener.Start();
        Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            // The URL path maps onto the folder; for example, /certlist/certList.xml is read from
            // stubs/certlist/certList.xml. A missing file answers 404 with an empty body.
            var path = Path.Combine(_root, context.Request.Url.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class CertInstallerTests : IClassFixture<StandInServer>, IDisposable
{
    private readonly MyCertificates _certificates = new(StandInServer.ListUri);

    [Fact]
    public void ListsShowWhetherEachCertificateIsInstalledInThatStore()
    {
        var root = _certificates.listOfAllCertificates(StoreLocation.CurrentUser)!.Single(c => c.type == "root");

        Assert.True(_certificates.InstallCertificate(root, StoreLocation.CurrentUser));

        // Expects two listed certificates. Installing the root in the current-user store marks
        // only that entry there, while the other entry and the whole local-machine list stay
        // uninstalled.
        var current = _certificates.listOfAllCertificates(StoreLocation.CurrentUser)!;
        Assert.Equal(2, current.Count);
        Assert.True(current.Single(c => c.type == "root").installed);
        Assert.False(current.Single(c => c.type != "root").installed);
        Assert.False(_certificates.listOfAllCertificates(StoreLocation.LocalMachine)!.Single(c => c.type == "root").installed);
    }

    [Fact]
    public void InstallAllAndRemoveAllRunThroughTheForm()
    {
        Environment.SetEnvironmentVariable("CERTLIST_URI", StandInServer.ListUri);

        RunForm(installAll: true, removeAll: false);
        Assert.All(_certificates.listOfAllCertificates(StoreLocation.CurrentUser)!, c => Assert.True(c.installed));
        // Local-machine installs are expected only when the tests run as administrator; otherwise
        // every local-machine entry must stay uninstalled.
        Assert.All(_certificates.listOfAllCertificates(StoreLocation.LocalMachine)!,
            c => Assert.Equal(Program.IsRunningAsAdministrator(), c.installed));

        RunForm(installAll: false, removeAll: true);
        Assert.All(_certificates.listOfAllCertificates(StoreLocation.CurrentUser)!, c => Assert.False(c.installed));
        Assert.All(_certificates.listOfAllCertificates(StoreLocation.LocalMachine)!, c => Assert.False(c.installed));
    }

    [Fact]
    public void CertificateWhoseDownloadedThumbprintDiffersIsNotInstalled()
    {
        var list = _certificates.listOfAllCertificates(StoreLocation.CurrentUser)!;
        var root = list.Single(c => c.type == "root");
        var wrong = root;
        // The root entry gets the other certificate's thumbprint, so the downloaded root no longer
        // matches it and the install must fail with nothing added.
        wrong.thumbprint = list.Single(c => c.type != "root").thumbprint;

        Assert.False(_certificates.InstallCertificate(wrong, StoreLocation.CurrentUser));
        Assert.All(_certificates.listOfAllCertificates(StoreLocation.CurrentUser)!, c => Assert.False(c.installed));
    }

    [Fact]
    public void UnreachableListIsNotAvailable()
    {
        // Port 1 on loopback is expected to refuse connections, so the list is reported
        // unavailable and listing returns null rather than an empty list.
        var certificates = new MyCertificates("http://127.0.0.1:1/certList.xml");

        Assert.False(certificates.isAvailable);
        Assert.Null(certificates.listOfAllCertificates(StoreLocation.CurrentUser));
    }

    [Fact]
    public void DisabledItemCannotBeChecked()
    {
        using var listBox = new AdvancedCheckedListBox();
        listBox.Items.Add("first");
        listBox.Items.Add("second");
        // Item 2 starts checked and is then disabled, yet must read as unchecked. Disabled item 0
        // ignores SetItemChecked, while enabled item 1 takes it.
        listBox.Items.Add("third", true);
        listBox.SetItemEnabled(0, false);
        listBox.SetItemEnabled(2, false);

        listBox.SetItemChecked(0, true);
        listBox.SetItemChecked(1, true);

        Assert.False(listBox.GetItemChecked(0));
        Assert.True(listBox.GetItemChecked(1));
        Assert.False(listBox.GetItemChecked(2));
    }

    private static void RunForm(bool installAll, bool removeAll)
    {
        Program._InstallAll = installAll;
        Program._RemoveAll = removeAll;
        Exception? error = null;
        // Exceptions are caught on the form thread and checked on the test thread, since one
        // escaping a separate thread would end the process rather than fail the test.
        var thread = new Thread(() =>
        {
            try
            {
                Application.Run(new IranCertInstaller());
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        // Application.Run needs an STA thread. The form must close by itself, and one still open
        // after 60 seconds fails the test.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        try
        {
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "The form did not close.");
            Assert.Null(error);
        }
        finally
        {
            // The flags are static, so they are cleared even when an assert fails, leaving later
            // tests with both off.
            Program._InstallAll = false;
            Program._RemoveAll = false;
        }
    }

    public void Dispose()
    {
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            foreach (var cert in _certificates.listOfAllCertificates(location)!)
                _certificates.RemoveCertificate(cert, location);
    }
}

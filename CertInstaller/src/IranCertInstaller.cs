/*
 * Main form: it lists every catalogued certificate twice, once for the current user and once for
 * the local machine, with each check showing whether the certificate is installed in that store.
 * Apply installs every checked entry and removes every unchecked one in the matching store. Both
 * lists come from the same catalogue in the same order, so index i names the same certificate in
 * each. Program._InstallAll and _RemoveAll run this path without user input and then close the
 * form.
 */
using System.Security.Cryptography.X509Certificates;

namespace CertInstaller;

public partial class IranCertInstaller : Form
{
    private MyCertificates myCertificates;
    public IranCertInstaller()
    {
        InitializeComponent();

        myCertificates = new MyCertificates();        
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
        Close();
    }

    private void IranCertInstaller_Load(object sender, EventArgs e)
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        this.Text = "Iran Certificates Installer - Version:" + version;

        // Polls once a second until the catalogue reports itself loaded.
        while (!myCertificates.isAvailable){ System.Threading.Thread.Sleep(1000); }

        //فهرست گواهی های موجود
        LoadCertificatesList();

        if (Program._InstallAll)
        {
            btnSelAll_Click(null, null);
            btnOK_Click(null, null);
        }

        if (Program._RemoveAll)
        {
            for (int i = 0; i < clbCurrent.Items.Count; i++)
            {
                if (clbLocal.Enabled)
                    clbLocal.SetItemChecked(i, false);

                // The item is re-enabled before being unchecked; otherwise OnItemCheck would
                // revert the uncheck of a disabled entry.
                clbCurrent.SetItemEnabled(i, true);
                clbCurrent.SetItemChecked(i, false);
            }
            btnOK_Click(null, null);
        }
    }
    private void LoadCertificatesList()
    {
        clbCurrent.Clear();
        clbCurrent.DisplayMember = "name";
        clbLocal.Items.Clear();
        clbLocal.DisplayMember = "name";

        List<MyCertificates.sCertificate> currentUserCertificates = myCertificates.listOfAllCertificates(StoreLocation.CurrentUser);
        foreach (var cert in currentUserCertificates)
        {
            // Items.Add is used directly here, so every current-user entry starts enabled; the
            // local-machine loop below then decides which ones to disable.
            clbCurrent.Items.Add(cert, cert.installed);
        }

        List<MyCertificates.sCertificate> localMachineCertificates = myCertificates.listOfAllCertificates(StoreLocation.LocalMachine);
        foreach (var cert in localMachineCertificates)
        {
            int index = clbLocal.Items.Add(cert, cert.installed);
            // Because the two lists share their order, a current-user entry is disabled when the
            // same certificate is installed for the local machine.
            clbCurrent.SetItemEnabled(index, !cert.installed);
        }

        if(!Program.IsRunningAsAdministrator())
        {
            clbLocal.Enabled = false;
            lblLocalMachine.Text = "Please Run As Administrator for LocalStore managment";
        }
    }

    private void checkedListBox_SelectedValueChanged(object sender, EventArgs e)
    {
        btnApply.Enabled = true;
    }

    private void checkedListBox_MouseDown(object sender, MouseEventArgs e)
    {
        try
        {
            if (e.Button == MouseButtons.Right)
            {
                int itemIndex = ((CheckedListBox)sender).IndexFromPoint(e.Location);
                if (itemIndex >= 0)
                {
                    // The entry is always read from clbCurrent, which works for either list
                    // because both hold the same certificates at the same indices.
                    var cert = (MyCertificates.sCertificate)clbCurrent.Items[itemIndex];

                    var x509Cer = MyCertificates.ReadCertificate(cert.path);
                    if (x509Cer != null)
                    {
                        X509Certificate2UI.DisplayCertificate(x509Cer);
                    }
                }
            }
        }
        catch
        { }
    }

    private void btnSelAll_Click(object sender, EventArgs e)
    {
        for (int i = 0; i < clbCurrent.Items.Count; i++)
        {
            if (clbLocal.Enabled)
                clbLocal.SetItemChecked(i, true);

            // Disabled current-user entries keep their state, because OnItemCheck reverts the
            // change.
            clbCurrent.SetItemChecked(i, true);
        }

        btnApply.Enabled = true;
    }

    private void btnApply_Click(object sender, EventArgs e)
    {
        btnApply.Enabled = false;
        for (int i = 0; i < clbCurrent.Items.Count; i++)
        {
            var cert = (MyCertificates.sCertificate)clbCurrent.Items[i];

            if (clbCurrent.GetItemChecked(i))
            {
                myCertificates.InstallCertificate(cert, StoreLocation.CurrentUser);
            }
            else
            {
                myCertificates.RemoveCertificate(cert, StoreLocation.CurrentUser);
            }
        }
        // Testing Enabled in the loop condition skips the local-machine store entirely when the
        // user is not an administrator.
        for (int i = 0; clbLocal.Enabled && i < clbLocal.Items.Count; i++)
        {
            var cert = (MyCertificates.sCertificate)clbLocal.Items[i];

            if (clbLocal.GetItemChecked(i))
            {
                myCertificates.InstallCertificate(cert, StoreLocation.LocalMachine);
            }
            else
            {
                myCertificates.RemoveCertificate(cert, StoreLocation.LocalMachine);
            }
        }

        // A null sender marks a call from OK or the automatic modes, which show no message.
        if(sender != null)
            MessageBox.Show("Certificates installed.");

        // Reloading refreshes the installed flags and the disabled entries from the stores.
        LoadCertificatesList();
    }

    private void btnOK_Click(object sender, EventArgs e)
    {
        btnApply_Click(null, e);
        this.Close();
    }

    private void clbCurrent_ItemCheck(object sender, ItemCheckEventArgs e)
    {

    }
}

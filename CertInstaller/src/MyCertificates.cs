/*
 * Manages a catalogue of certificates read as XML at construction, from the CERTLIST_URI
 * environment variable, a default address or a given URI. isAvailable records whether that load
 * worked. Each catalogue entry is looked up by thumbprint in the Root store when its type is
 * "root" and in the CertificateAuthority store otherwise, at the requested location. Three list
 * methods differ only in which entries they return, and all return null when the catalogue did not
 * load. InstallCertificate downloads an entry, checks its thumbprint and adds it, while
 * RemoveCertificate deletes every match; both return false on any exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;

namespace CertInstaller;

class MyCertificates
{
    /// <summary>
    /// A value type filled from one catalogue node; installed is set only by listOfAllCertificates.
    /// </summary>
    public struct sCertificate
    {
        public string name { get; set; }
        public string type { get; set; }
        public string thumbprint { get; set; }
        public string path { get; set; }
        public bool installed { get; set; }
    }

    XmlDocument? certList;
    private bool _isAvailable = false;
    /// <summary>
    /// Set only inside LoadCertList, so it does not change after construction.
    /// </summary>
    public bool isAvailable
    {
        get
        {
            return _isAvailable;
        }
    }
    public MyCertificates()
    {
        LoadCertList(Environment.GetEnvironmentVariable("CERTLIST_URI") ?? "https://download.certlist.example/certificates/certList.xml");
    }
    public MyCertificates(string certListURI)
    {
        LoadCertList(certListURI);
    }
    private void LoadCertList(string certListURI)
    {
        try
        {
            certList = new XmlDocument();
            // XmlDocument.Load takes a URL or a file path. Any failure, whether network or parse,
            // leaves certList null, which makes each list method return null.
            certList.Load(certListURI);

            _isAvailable = true;
        }
        catch
        {
            certList = null;
            _isAvailable = false;
        }
    }

    /// <summary>
    /// Although marked async, it blocks on .Result and finishes synchronously. It returns null on
    /// any failure and uses a new HttpClient on each call.
    /// </summary>
    private async Task<byte[]?> ReadFile(string path)
    {
        try
        {
            using HttpClient client = new HttpClient();
            return client.GetByteArrayAsync(path).Result;
        }
        catch(Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Static so the form can show a certificate without an instance; returns null if the download
    /// or parse fails.
    /// </summary>
    public static X509Certificate2? ReadCertificate(string path)
    {
        try
        {
            using HttpClient client = new HttpClient();
            return new X509Certificate2(client.GetByteArrayAsync(path).Result);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public List<sCertificate>? listOfNotExistsCertificates(StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        List<sCertificate> list = new List<sCertificate>();
        if (certList == null)
        {
            return null;
        }
        else
        {
            var certNodes = certList.SelectNodes("/certificates/certificate");
            for (int i = 0; i < certNodes.Count; i++)
            {
                sCertificate cert = new sCertificate();
                cert.name = certNodes.Item(i).Attributes["name"].InnerText;
                cert.thumbprint = certNodes.Item(i).SelectNodes("thumbprint").Item(0).InnerText;
                cert.type = certNodes.Item(i).SelectNodes("type").Item(0).InnerText;
                cert.path = certNodes.Item(i).SelectNodes("path").Item(0).InnerText;

                X509Store store;
                // Any type other than exactly "root", including different casing, selects the
                // intermediate CertificateAuthority store.
                if (cert.type == "root")
                {
                    store = new X509Store(StoreName.Root, storeLocation);
                }
                else
                {
                    store = new X509Store(StoreName.CertificateAuthority, storeLocation);
                }
                // OpenExistingOnly makes Open throw rather than create a missing store. These list
                // methods have no catch, so such an error reaches the caller.
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly false matches expired or untrusted certificates too, so presence alone
                // counts as installed.
                X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, cert.thumbprint, false);
                store.Close();
                store.Dispose();

                if (certs.Count == 0)
                {
                    list.Add(cert);
                }
            }
        }

        return list;
    }
    /// <summary>
    /// Same parsing and lookup as listOfNotExistsCertificates, but keeps only the entries found in
    /// the store.
    /// </summary>
    public List<sCertificate>? listOfExistsCertificates(StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        List<sCertificate> list = new List<sCertificate>();
        if (certList == null)
        {
            return null;
        }
        else
        {
            var certNodes = certList.SelectNodes("/certificates/certificate");
            for (int i = 0; i < certNodes.Count; i++)
            {
                sCertificate cert = new sCertificate();
                cert.name = certNodes.Item(i).Attributes["name"].InnerText;
                cert.thumbprint = certNodes.Item(i).SelectNodes("thumbprint").Item(0).InnerText;
                cert.type = certNodes.Item(i).SelectNodes("type").Item(0).InnerText;
                cert.path = certNodes.Item(i).SelectNodes("path").Item(0).InnerText;

                X509Store store;
                if (cert.type == "root")
                {
                    store = new X509Store(StoreName.Root, storeLocation);
                }
                else
                {
                    store = new X509Store(StoreName.CertificateAuthority, storeLocation);
                }
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, cert.thumbprint, false);
                store.Close();
                store.Dispose();

                if (certs.Count > 0)
                {
                    list.Add(cert);
                }
            }
        }

        return list;
    }
   
    /// <summary>
    /// Keeps every entry in catalogue order and records presence in installed; the form relies on
    /// that order matching across both store locations.
    /// </summary>
    public List<sCertificate>? listOfAllCertificates(StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        List<sCertificate> list = new List<sCertificate>();
        if (certList == null)
        {
            return null;
        }
        else
        {
            var certNodes = certList.SelectNodes("/certificates/certificate");
            for (int i = 0; i < certNodes.Count; i++)
            {
                sCertificate cert = new sCertificate();
                cert.name = certNodes.Item(i).Attributes["name"].InnerText;
                cert.thumbprint = certNodes.Item(i).SelectNodes("thumbprint").Item(0).InnerText;
                cert.type = certNodes.Item(i).SelectNodes("type").Item(0).InnerText;
                cert.path = certNodes.Item(i).SelectNodes("path").Item(0).InnerText;

                X509Store store;
                if (cert.type == "root")
                {
                    store = new X509Store(StoreName.Root, storeLocation);
                }
                else
                {
                    store = new X509Store(StoreName.CertificateAuthority, storeLocation);
                }
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, cert.thumbprint, false);
                store.Close();
                store.Dispose();

                if (certs.Count == 0)
                {
                    cert.installed = false;
                }
                else
                {
                    cert.installed = true;
                }

                list.Add(cert);
            }
        }

        return list;
    }
    
    public bool InstallCertificate(sCertificate cert, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        try
        {
            using X509Store store = new X509Store(cert.type == "root" ? StoreName.Root : StoreName.CertificateAuthority, storeLocation);
            store.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, cert.thumbprint, false);
            // An already present certificate is not downloaded again and counts as success.
            if (certs.Count <= 0)
            {
                var certFile = ReadFile(cert.path).Result;
                X509Certificate2 certificate = new X509Certificate2(certFile);
                // The downloaded file must match the catalogue thumbprint, compared without spaces
                // and ignoring case. "AB CD" becomes "ABCD" and matches a thumbprint of "abcd"; on
                // a mismatch nothing is added.
                if (!string.Equals(certificate.Thumbprint, cert.thumbprint?.Replace(" ", "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                store.Add(certificate);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
    public bool RemoveCertificate(sCertificate cert, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        try
        {
            using X509Store store = new X509Store(cert.type == "root" ? StoreName.Root : StoreName.CertificateAuthority, storeLocation);
            store.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, cert.thumbprint, false);
            // Every match is removed, and finding none still returns true.
            foreach (var existing in certs)
            {
                store.Remove(existing);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
    
}

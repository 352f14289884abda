/*
 * Downloads a certificate's raw bytes from a settable URI and adds it to, or removes it from, an
 * X.509 store whose name and location are also settable. Add and Remove each open the store
 * read-write, fetch the certificate again through GetCert, apply the change and then close the
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;

namespace RalmeNex.Security.Certificates
{
    public class CertificateInstaller
    {
        private Uri _certUri = new Uri("https://certs.example/root/rootca-cacert.der");
        private StoreName _store = StoreName.Root;
        private StoreLocation _location = StoreLocation.CurrentUser;
        private X509Certificate2 _cert = null;

        public CertificateInstaller()
        {

        }


        public StoreLocation Location
        {
            get { return _location; }
            set { _location = value; }
        }

        public StoreName Name
        {
            get { return _store; }
            set { _store = value; }
        }

        public Uri Certificate
        {
            get { return _certUri; }
            set { _certUri = value; }
        }

        public void Add()
        {
            X509Store st = new X509Store(_store, _location);
            st.Open(OpenFlags.ReadWrite);
            X509Certificate2 cert = GetCert();
            st.Add(cert);
            st.Close();
        }

        public void Remove()
        {
            X509Store st = new X509Store(_store, _location);
            st.Open(OpenFlags.ReadWrite);
            X509Certificate2 cert = GetCert();
            // Removal uses a freshly downloaded copy, so it only removes the certificate the URI
            // serves at the time of the call.
            st.Remove(cert);
            st.Close();
        }


        private X509Certificate2 GetCert()
        {
            WebRequest wr = WebRequest.CreateDefault(_certUri);
            WebResponse resp = wr.GetResponse();
            Stream data = resp.GetResponseStream();
            BinaryReader br = new BinaryReader(data, System.Text.Encoding.ASCII);
            List<byte> tempBytes = new List<byte>();

            // yes this is ugly... 
            int READSIZE = 1024;
            int lastBytes = READSIZE;
            byte[] readBytes = new byte[READSIZE];
            // Read returns 0 at end of stream, which ends the loop; Take keeps only the filled
            // part of the buffer, so a 1500-byte response gathers 1024 bytes, then 476, then
            // stops.
            while (lastBytes > 0)
            {
                lastBytes = br.Read(readBytes, 0, READSIZE);
                tempBytes.AddRange(readBytes.Take(lastBytes));
            }
            br.Close();
            data.Close();
            resp.Close();
            // The collected bytes must parse as a certificate, or the constructor throws.
            return new X509Certificate2(tempBytes.ToArray());
        }

    }
}

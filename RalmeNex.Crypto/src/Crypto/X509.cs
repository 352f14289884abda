/*
 * Helpers for CMS signing with certificates taken from a Windows certificate store.
 */
namespace RalmeNex.Crypto {
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    
    
    public class X509 {
        
        /// <summary>
        /// Wraps msg in CMS SignedData with the content attached, signs it with signerCert, which
        /// must hold a private key, and returns the encoded bytes; progress is written to the
        /// console.
        /// </summary>
        public byte[] SignMsg(byte[] msg, X509Certificate2 signerCert) {
            ContentInfo contentInfo = new ContentInfo(msg);
            SignedCms signedCms = new SignedCms(contentInfo);
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            Console.Write("Computing signature with signer subject name {0} ... ", signerCert.SubjectName.Name);
            signedCms.ComputeSignature(cmsSigner);
            Console.WriteLine("Done.");
            return signedCms.Encode();
        }
        
        /// <summary>
        /// certLocation must exactly match a StoreLocation name, such as CurrentUser, or Enum.Parse
        /// throws. Only certificates that pass validation can match the subject name; the first
        /// match is returned, or null if there is none.
        /// </summary>
        public X509Certificate2 LoadCert(string certStore, string certLocation, string certSubject) {
            X509Store store = new X509Store(certStore, ((StoreLocation)(System.Enum.Parse(typeof(StoreLocation), certLocation))));
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection signerCerts = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certSubject, true);
            if ((signerCerts.Count > 0)) {
                return signerCerts[0];
            }
            else {
                return null;
            }
        }
    }
}

/*
 * Persists a KeySet in a "keys" directory relative to the working directory. The RSA key pair is
 * written as its private XML form, and the shared symmetric key as raw bytes; both are wrapped
 * with DPAPI machine-scope protection. Each peer state is written as a JSON file named by its
 * public key hash plus ".pcs". LoadFromStore reads back the layout that SaveToStore writes and
 * returns null when no RSA key file exists. The path helpers create the directory on demand, and
 * ClearStore deletes it with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using ServiceStack.Text;
using ServiceStack;

namespace RalmeNex.Crypto
{
    public class FileSystemKeySetProvider
        : IKeySetProvider
    {
        private static readonly string StorePath = "keys";
        private static readonly string MyKeyFile = "mine";
        private static readonly string SymKeyFile = "sym";

        public FileSystemKeySetProvider()
        {
            // These settings go into ServiceStack's static JsConfig, so they affect every JSON
            // serialization in the process, not just the peer files. DateTime ticks are
            // reinterpreted as Local kind and written in the round-trip "o" format.
            JsConfig<DateTime>.SerializeFn = time => new DateTime(time.Ticks, DateTimeKind.Local).ToString("o");
            JsConfig<DateTime?>.SerializeFn = time => time != null ? new DateTime(time.Value.Ticks, DateTimeKind.Local).ToString("o") : null;
            JsConfig.DateHandler = DateHandler.ISO8601;
        }

        public KeySet LoadFromStore()
        {
            RSA asymmetricKey = RSA.Create();
            List<PeerCommunicationState> peerKeys = new List<PeerCommunicationState>();
            byte[] symKey = new byte[0];

            KeySet ret = null;

            // load from the file system
            string keyFile = myKeyPath();
            // A missing key file means nothing is stored, and the result is null rather than an
            // empty KeySet, so callers must check. myKeyPath has already created the directory,
            // which keeps the later GetFiles call from failing.
            if (!File.Exists(keyFile)) return ret;

            using (var fs = File.OpenRead(keyFile))
            {
                byte[] encKey = fs.ReadFully();
                // LocalMachine scope means the file can only be unprotected on the machine that
                // wrote it. The null entropy must match the Protect call in SaveToStore.
                byte[] key = ProtectedData.Unprotect(encKey, null, DataProtectionScope.LocalMachine);
                // Decodes the ASCII bytes back into the XML that ToXmlString(true) produced,
                // including the private parameters.
                asymmetricKey.FromXmlString(Encoding.ASCII.GetString(key));
            }

            string symKeyFile = symKeyPath();

            // Without a sym file, symKey stays a zero-length array, which KeySet.HasSharedSymKey
            // reports as false.
            if (File.Exists(symKeyFile))
            {
                using (var fs = File.OpenRead(symKeyFile))
                {
                    byte[] encKey = fs.ReadFully();
                    symKey = ProtectedData.Unprotect(encKey, null, DataProtectionScope.LocalMachine);
                }
            }

            // Every ".pcs" file in the directory is loaded, including those of peers that were
            // saved earlier and are no longer in the saved set.
            var peerKeyFiles = Directory.GetFiles(StorePath, "*.pcs");

            foreach (var peerCommStateFile in peerKeyFiles)
            {
                peerKeys.Add(loadPeerCommunicationState(peerCommStateFile));
            }

            ret = new KeySet(symKey, asymmetricKey, peerKeys);

            return ret;
        }

        public void SaveToStore(KeySet keySet)
        {
            // save the asymmetric key to the file system
            string privateKeyPEM = keySet.AsymmetricKey.ToXmlString(true);

            // ToXmlString(true) includes the private parameters, so only the DPAPI wrapping below
            // protects the key at rest.
            byte[] bytesToProtect = Encoding.ASCII.GetBytes(privateKeyPEM);
            byte[] encKey = ProtectedData.Protect(bytesToProtect, null, DataProtectionScope.LocalMachine);

            // File.Create truncates any existing file, so each save replaces the stored key.
            using (Stream output = File.Create(myKeyPath()))
            {
                output.Write(encKey, 0, encKey.Length);
            }

            // now save the symmetric key, if it's there
            if (keySet.HasSharedSymKey)
            {
                byte[] protectedSymKey = ProtectedData.Protect(keySet.SharedSymKey, null, DataProtectionScope.LocalMachine);

                using (Stream output = File.Create(symKeyPath()))
                {
                    output.Write(protectedSymKey, 0, protectedSymKey.Length);
                }
            }

            // now save the peer keys, even if there are none
            foreach (var peer in keySet.PeerKeys.Values)
            {
                // Each peer overwrites only its own hash-named file. Files of peers removed from
                // the set stay on disk and come back on the next load.
                savePeerCommunicationState(peer);
            }
        }

        public void ClearStore()
        {
            // clear the keys from the file system
            if (Directory.Exists(StorePath)) Directory.Delete(StorePath, true);
        }

        private string myKeyPath()
        {
            if (!Directory.Exists(StorePath)) Directory.CreateDirectory(StorePath);

            return Path.Combine(StorePath, MyKeyFile);
        }

        /// <summary>
        /// Unlike the other path helpers, this one does not create the directory; in SaveToStore,
        /// myKeyPath has already done that.
        /// </summary>
        private string peerKeyPath(string publicKeyHash)
        {
            return Path.Combine(StorePath, String.Format("{0}.pcs", publicKeyHash));
        }


        private string symKeyPath()
        {
            if (!Directory.Exists(StorePath)) Directory.CreateDirectory(StorePath);

            return Path.Combine(StorePath, SymKeyFile);
        }

        private void savePeerCommunicationState(PeerCommunicationState pcs)
        {
            string keyFile = peerKeyPath(pcs.PublicKeyHash);

            // JSON
            using (var fs = File.Create(keyFile))
                JsonSerializer.SerializeToStream<PeerCommunicationState>(pcs, fs);
        }

        /// <summary>
        /// Returns null when the file no longer exists; otherwise it returns the ServiceStack
        /// deserialization of the whole file.
        /// </summary>
        private PeerCommunicationState loadPeerCommunicationState(string pcsFile)
        {
            if(File.Exists(pcsFile))
            {
                using (var fs = File.OpenRead(pcsFile))
                    return JsonSerializer.DeserializeFromStream<PeerCommunicationState>(fs);
            }

            return null;
        }

    }
}

/*
 * Encrypts and signs files in the OpenPGP format using BouncyCastle. Encryption zips the input
 * into a literal-data packet in memory, then encrypts it with CAST5 to the first
 * encryption-capable public key in a key ring file, optionally ASCII-armored. Signing takes the
 * first signing-capable secret key, unlocks it with the pass phrase, and writes fileName plus
 * ".pgp" holding a one-pass header, the literal data and the signature. PgpException failures
 * while encrypting are logged or printed rather than rethrown. SignFile catches every exception
 * and returns null instead.
 */
using System;
using System.IO;

using log4net;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace RalmeNex.Crypto
{
    public class PGP
    {
        /// <summary>
        /// Created on first use by the Log property.
        /// </summary>
        [NonSerialized]
        private ILog _log = null;

        public void EncryptFile(string outputFileName, string inputFileName, string encKeyFileName, bool armor, bool withIntegrityCheck)
        {
            Log.DebugFormat("Encrypting file, saving as: {0} ....", outputFileName);

            try
            {
                using (Stream outputFile = File.Create(outputFileName))
                {
                    // Only PgpException is caught below. An ArgumentException from ReadPublicKey,
                    // or an I/O error, still propagates, after the output file has already been
                    // created.
                    PgpPublicKey publicKeyEntry = ReadPublicKey(encKeyFileName);
                    EncryptFile(outputFile, inputFileName, publicKeyEntry, armor, withIntegrityCheck);
                }
            }
            catch (PgpException e)
            {
                Log.ErrorFormat("Error Encrypting X9_37 file: {0}", e.Message);
            }
        }

        public void EncryptFile(System.IO.Stream outputStream, string fileName, PgpPublicKey encKey, bool armor, bool withIntegrityCheck)
        {
            Log.DebugFormat("Encrypting file: {0} ....", fileName);

            if (armor)
            {
                // The armored wrapper must be closed to write the armor trailer; that happens only
                // in the armor branch below. A plain stream is left open for the caller to close.
                outputStream = new ArmoredOutputStream(outputStream);
            }

            try
            {
                // The whole compressed file is held in memory. Its length is then passed to Open
                // so the encrypted packet is written with a definite length.
                byte[] bytes = CompressFile(fileName, CompressionAlgorithmTag.Zip);

                // Encrypts under a random CAST5 session key. withIntegrityCheck adds the OpenPGP
                // modification detection code, which decryptors can check.
                PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, withIntegrityCheck, new SecureRandom());
                encryptedDataGenerator.AddMethod(encKey);

                Stream cout = encryptedDataGenerator.Open(outputStream, bytes.Length);
                cout.Write(bytes, 0, bytes.Length);
                cout.Close();

                if (armor)
                {
                    outputStream.Close();
                }
            }
            catch (PgpException e)
            {
                // Failures are only printed to standard error, so the caller gets no exception and
                // may be left with a partial output.
                Console.Error.WriteLine(e);

                Exception underlyingException = e.InnerException;
                if (underlyingException != null)
                {
                    Console.Error.WriteLine(underlyingException.Message);
                    Console.Error.WriteLine(underlyingException.StackTrace);
                }
            }
        }

        private PgpPublicKey ReadPublicKey(string fileName)
        {
            using (Stream keyIn = File.OpenRead(fileName))
            {
                return ReadPublicKey(keyIn);
            }
        }

        private PgpPublicKey ReadPublicKey(System.IO.Stream inputStream)
        {
            // GetDecoderStream accepts either an ASCII-armored or a binary key ring.
            inputStream = PgpUtilities.GetDecoderStream(inputStream);

            PgpPublicKeyRingBundle pgpPubRingCollection = new PgpPublicKeyRingBundle(inputStream);

            foreach (PgpPublicKeyRing keyRing in pgpPubRingCollection.GetKeyRings())
            {
                foreach (PgpPublicKey key in keyRing.GetPublicKeys())
                {
                    // Returns the first encryption-capable key in bundle order; any other keys are
                    // ignored.
                    if (key.IsEncryptionKey) return key;
                }
            }
            throw new ArgumentException("Can't find encryption key in key ring.");
        }

        /// <summary>
        /// Writes fileName plus ".pgp" holding a one-pass signature header, the file as literal
        /// data and the signature, by the digest that digestName names (SHA1 when it names none).
        /// Returns null when signing failed; the failure is logged.
        /// </summary>
        public string SignFile(string fileName, string digestName, string PGPKeyFile, string PGPPassword)
        {
            try
            {
                Stream inputKeyFile = File.OpenRead(PGPKeyFile);
                Stream keyIn = PgpUtilities.GetDecoderStream(inputKeyFile);
                char[] passPhrase = PGPPassword.ToCharArray();
                Stream outputSigFile = File.Create(fileName + ".pgp");

                PgpSecretKey pgpSec = ReadSecretKey(keyIn);
                PgpPrivateKey pgpPrivKey = pgpSec.ExtractPrivateKey(passPhrase);

                HashAlgorithmTag digest;
                // The match is case-insensitive, so "sha256" gives HashAlgorithmTag.Sha256. A null
                // or unknown name falls back to Sha1.
                if (!Enum.TryParse(digestName, true, out digest))
                {
                    digest = HashAlgorithmTag.Sha1;
                }
                PgpSignatureGenerator sigGenerator = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, digest);
                // BinaryDocument means the signature covers the exact bytes of the file, with no
                // line-ending normalisation.
                sigGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                // Only the first user ID is placed in the hashed signer subpacket; the break stops
                // after it.
                foreach (String userId in pgpSec.PublicKey.GetUserIds())
                {
                    PgpSignatureSubpacketGenerator subPacketGenerator = new PgpSignatureSubpacketGenerator();
                    subPacketGenerator.SetSignerUserId(false, userId);
                    sigGenerator.SetHashedSubpackets(subPacketGenerator.Generate());
                    break;
                }

                BcpgOutputStream bOut = new BcpgOutputStream(outputSigFile);
                // The one-pass header goes before the literal data so a verifier can hash the
                // content while reading it in a single pass.
                sigGenerator.GenerateOnePassVersion(false).Encode(bOut);

                FileInfo outputFileInfo = new FileInfo(fileName);
                PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();
                // The literal packet takes its name and modification time from the input file's
                // FileInfo.
                Stream lOut = lGen.Open(bOut, PgpLiteralData.Binary, outputFileInfo);

                FileStream fIn = outputFileInfo.OpenRead();
                int ch = 0;
                // Each byte is written to the literal packet and fed to the signature generator,
                // so the signature covers exactly the bytes written.
                while ((ch = fIn.ReadByte()) >= 0)
                {
                    lOut.WriteByte((byte)ch);
                    sigGenerator.Update((byte)ch);
                }

                fIn.Close();

                // Closing the literal generator ends that packet, so the signature packet that
                // follows is not mixed into the literal data.
                lGen.Close();

                sigGenerator.Generate().Encode(bOut);

                inputKeyFile.Close();
                keyIn.Close();
                outputSigFile.Close();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Failed to Sign file [{0}] - {1}", fileName, e);
                return null;
            }

            // Reached only after a successful write. The name matches the file created above.
            return string.Format("{0}.pgp", fileName);
        }

        /// <summary>
        /// Returns null when the bundle has no secret key with keyID. Otherwise it unlocks that key
        /// with pass, which throws on a wrong pass phrase.
        /// </summary>
        private PgpPrivateKey FindSecretKey(PgpSecretKeyRingBundle pgpSec, long keyID, char[] pass)
        {
            PgpSecretKey pgpSecKey = pgpSec.GetSecretKey(keyID);

            if (pgpSecKey == null)
            {
                return null;
            }

            return pgpSecKey.ExtractPrivateKey(pass);
        }

        /**
         * A simple routine that opens a key ring file and loads the first available key suitable for
         * signature generation.
         * 
         * @param fileName key ring file to read the secret key ring collection from.
         * @return a secret key.
         * @throws IOException on a problem with using the input stream.
         * @throws PGPException if there is an issue parsing the input stream.
         */
        private PgpSecretKey ReadSecretKey(string fileName)
        {
            using (Stream fs = File.OpenRead(fileName))
            {
                return ReadSecretKey(fs);
            }
        }

        /// <summary>
        /// Returns the first signing-capable key in bundle order. If there is none, it throws an
        /// ArgumentException, which SignFile catches and logs.
        /// </summary>
        private PgpSecretKey ReadSecretKey(Stream input)
        {
            PgpSecretKeyRingBundle pgpSec = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(input));

            foreach (PgpSecretKeyRing keyRing in pgpSec.GetKeyRings())
            {
                foreach (PgpSecretKey key in keyRing.GetSecretKeys())
                {
                    if (key.IsSigningKey)
                    {
                        return key;
                    }
                }
            }

            throw new ArgumentException("Can't find signing key in key ring.");
        }

        /// <summary>
        /// A Logger instance that can be used for trace level logging messages.
        /// </summary>
        protected ILog Log
        {
            get
            {
                if (_log == null)
                {
                    // Named after the runtime type, so a subclass logs under its own full name.
                    _log = LogManager.GetLogger(GetType().FullName);
                }
                return _log;
            }
        }

        private byte[] CompressFile(string fileName, CompressionAlgorithmTag algorithm)
        {
            MemoryStream bOut = new MemoryStream();

            PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(algorithm);

            PgpUtilities.WriteFileToLiteralData(comData.Open(bOut), PgpLiteralData.Binary, new FileInfo(fileName));
            // Closing the compressor flushes the final compressed block into bOut. ToArray before
            // this would return an incomplete packet.
            comData.Close();
            return bOut.ToArray();
        }
    }
}

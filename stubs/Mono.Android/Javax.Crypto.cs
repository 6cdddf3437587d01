// Stand-in for Mono.Android's Javax.Crypto: AES/CBC/PKCS5Padding ciphers and cipher streams, done by System.Security.Cryptography.
using System;
using System.IO;
using System.Security.Cryptography;
using Java.Security;
using Java.Security.Spec;

namespace Javax.Crypto
{
    public enum CipherMode { EncryptMode = 1, DecryptMode = 2 }

    public interface ISecretKey : IKey { }

    public sealed class Cipher : Java.Lang.Object
    {
        Cipher() { }

        internal ICryptoTransform Transform { get; private set; }

        /// <summary>Only "AES/CBC/PKCS5Padding" (PKCS5 is PKCS7 on AES's 16-byte blocks).</summary>
        public static Cipher GetInstance(string transformation)
        {
            if (transformation != "AES/CBC/PKCS5Padding")
                throw new ArgumentException("Cipher not provided by the stand-in: " + transformation);
            return new Cipher();
        }

        public void Init(CipherMode opmode, IKey key, IAlgorithmParameterSpec @params)
        {
            using var aes = Aes.Create();
            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = ((Spec.SecretKeySpec)key).Encoded;
            aes.IV = ((Spec.IvParameterSpec)@params).IV;
            Transform = opmode == CipherMode.EncryptMode ? aes.CreateEncryptor() : aes.CreateDecryptor();
        }
    }

    public class CipherOutputStream : Java.IO.OutputStream
    {
        readonly Stream output;
        readonly CryptoStream crypto;

        public CipherOutputStream(Stream os, Cipher c)
        {
            output = os;
            crypto = new CryptoStream(os, c.Transform, CryptoStreamMode.Write, leaveOpen: true);
        }

        public override void Write(byte[] buffer, int offset, int count) => crypto.Write(buffer, offset, count);

        /// <summary>Writes the final block, then closes the stream written to, as Java's does.</summary>
        public override void Close()
        {
            crypto.FlushFinalBlock();
            crypto.Dispose();
            output.Close();
        }
    }
}

namespace Javax.Crypto.Spec
{
    public class SecretKeySpec : Java.Lang.Object, ISecretKey, IKeySpec
    {
        public SecretKeySpec(byte[] key, string algorithm) { Encoded = (byte[])key.Clone(); }
        public byte[] Encoded { get; }
    }

    public class IvParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        public IvParameterSpec(byte[] iv) { IV = (byte[])iv.Clone(); }
        public byte[] IV { get; }
    }
}

namespace Javax.Crypto.Interfaces
{
    /// <summary>Holds the namespace that XReaderWebServerModule imports; no member of it is called.</summary>
    public interface IPBEKey : ISecretKey { }
}

// Stand-in for PCLCrypto, which NuGet does not serve here: only the members that MainPage's Encrypt and
// Decrypt call. The work is handed on to System.Security.Cryptography.Aes in ECB mode without padding,
// since the callers pad the data themselves.
using System.Security.Cryptography;
using System.Text;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm
    {
        AesEcb
    }

    public class CryptographicKey
    {
        internal readonly Aes Aes = Aes.Create();
    }

    public class AlgorithmProvider
    {
        public CryptographicKey CreateSymmetricKey(byte[] keyMaterial)
        {
            CryptographicKey key = new CryptographicKey();
            key.Aes.Key = keyMaterial;
            return key;
        }
    }

    public static class WinRTCrypto
    {
        public static class CryptographicBuffer
        {
            public static byte[] CreateFromByteArray(byte[] value) => (byte[])value.Clone();

            public static byte[] ConvertStringToBinary(string value, Encoding encoding) => encoding.GetBytes(value);

            public static string ConvertBinaryToString(Encoding encoding, byte[] buffer) => encoding.GetString(buffer);

            public static void CopyToByteArray(byte[] buffer, out byte[] value) => value = (byte[])buffer.Clone();
        }

        public static class SymmetricKeyAlgorithmProvider
        {
            /// <summary>
            /// Only AesEcb is called for.
            /// </summary>
            public static AlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm) => new AlgorithmProvider();
        }

        public static class CryptographicEngine
        {
            public static byte[] Encrypt(CryptographicKey key, byte[] data, byte[] iv) => key.Aes.EncryptEcb(data, PaddingMode.None);

            public static byte[] Decrypt(CryptographicKey key, byte[] data, byte[] iv) => key.Aes.DecryptEcb(data, PaddingMode.None);
        }
    }
}

// Stand-in for the USB dongle's library: no dongle or key is attached here. It answers the
// server's token with HMAC-SHA256 of the token, keyed by the dongle user's password.
using System.Security.Cryptography;
using System.Text;

namespace Lib.Base
{
    public static class Dongle
    {
        public static byte[] EncryptionData(string userPassword, string token)
        {
            return HMACSHA256.HashData(Encoding.UTF8.GetBytes(userPassword), Encoding.UTF8.GetBytes(token));
        }
    }
}

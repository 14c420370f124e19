using System;
using System.Security.Cryptography;
using System.Text;

namespace NotesOnline.Shared.Services
{
    public static class HashService
    {
        public static string GetSHA1Hash(string value)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }
    }
}

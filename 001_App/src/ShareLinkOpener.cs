/*
 * Opens a privacy page carrying an encrypted license token: the input is parsed as a GUID, and its
 * 16 bytes are RC2-encrypted in ECB mode, Base64-encoded and URI-escaped into a query parameter.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class ShareLinkOpener
{
    private static readonly string KEY = "REPLACE_WITH_KEY";
    private static readonly string PRIVACY_KEY = "REPLACE_WITH_KEY";

    public static void OpenShareLink(string value)
    {
        // Throws for input that is not a GUID string, before any page is opened.
        var guid = new Guid(value);
        var encryptedString = Encrypt(guid);

        Recorder.Toaster.ProcessLauncher.OpenUrl("http://www.recorder-site.example/#/desktop-ai-call-recorder/privacy?license=" + encryptedString);
    }
    private static string Encrypt(Guid guid)
    {
        var buffer = guid.ToByteArray();
        using (var rc2 = new RC2CryptoServiceProvider())
        {
            rc2.Key = Encoding.UTF8.GetBytes(PRIVACY_KEY);
            rc2.Mode = CipherMode.ECB;
            rc2.Padding = PaddingMode.PKCS7;
            using (var encryptor = rc2.CreateEncryptor())
            {
                // 16 bytes fill two 8-byte RC2 blocks, so PKCS7 adds a whole padding block: 24
                // bytes, or 32 Base64 characters.
                var data = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                return Uri.EscapeDataString(Convert.ToBase64String(data));
            }
        }
    }

}

// Stand-in for the update publisher: signs an update notice with the private key whose public half
// the app bundles (keys/ota-signer-private.pem, which lives only here) and writes the envelope
// ReleaseTrust.Verify reads.
using System.Security.Cryptography;
using System.Text.Json;

namespace SelbeNor.Stubs;

public static class UpdateSigner
{
    /// <summary>sign NOTICE.json [ENVELOPE.json]: the envelope goes to the file, or to standard output.</summary>
    public static int Run(string[] args)
    {
        if (args.Length is 0 or > 2)
        {
            Console.Error.WriteLine("usage: sign NOTICE.json [ENVELOPE.json]");
            return 2;
        }
        var envelope = Sign(File.ReadAllBytes(args[0]));
        if (args.Length == 2) File.WriteAllBytes(args[1], envelope);
        else Console.WriteLine(System.Text.Encoding.UTF8.GetString(envelope));
        return 0;
    }

    public static byte[] Sign(byte[] notice)
    {
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "keys", "ota-signer-private.pem")));
        var signature = key.SignData(notice, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1,
            keyId = "selbenor-ota-2026-a",
            algorithm = "RS256",
            payload = Convert.ToBase64String(notice),
            signature = Convert.ToBase64String(signature),
        });
    }
}

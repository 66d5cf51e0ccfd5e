/*
 * Checks a signed update feed before anything in it is used. An RSA-signed JSON envelope is
 * size-checked and parsed strictly, and its base64 payload is verified against an embedded public
 * key. Only then is the payload parsed and every field bounds-checked. Failed checks throw the
 * InvalidDataException built by Invalid. URL checks pin downloads to exact paths under Origin, and
 * Verify uses MatchesTarget to tie each target's URL to its own platform, version and build.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelbeNor.Core.Updates;

public sealed record ReleaseTarget(string Version,int Build,Uri Url,string Sha256,long Size);
/// <summary>
/// PayloadHash is the uppercase hex SHA-256 of the decoded payload, not of the envelope. Windows is
/// null when the feed has no windows-x64 target, and Envelope is a copy of the verified bytes.
/// </summary>
public sealed record SignedRelease(int Sequence,string ReleaseId,string PayloadHash,ReleaseTarget? Windows,byte[] Envelope);
public static class ReleaseTrust{public const int MaxEnvelopeBytes=256*1024,MaxPayloadBytes=128*1024;public const long MaxPackageBytes=2L*1024*1024*1024;public const string Origin="https://downloads.example",Feed=Origin+"/selbenor-update.json";
 /// <summary>
 /// The public key is read from an embedded PEM resource and imported again on each call.
 /// </summary>
 public static SignedRelease Verify(byte[] envelope){using var rsa=RSA.Create();using var stream=typeof(ReleaseTrust).Assembly.GetManifestResourceStream("ota-public-key.pem")!;using var reader=new StreamReader(stream);rsa.ImportFromPem(reader.ReadToEnd());return Verify(envelope,rsa);}
 /// <summary>
 /// The envelope must be 1 byte to 256 KiB and must name schema 1, the expected key id and RS256.
 /// Malformed base64 is turned into the same generic error.
 /// </summary>
 internal static SignedRelease Verify(byte[] envelope,RSA key){if(envelope.Length>MaxEnvelopeBytes||envelope.Length==0)throw Invalid();using JsonDocument ed=Parse(envelope);var r=ed.RootElement;if(Integer(r,"schema")!=1||Text(r,"keyId")!="selbenor-ota-2026-a"||Text(r,"algorithm")!="RS256")throw Invalid();byte[] payload,signature;try{payload=Convert.FromBase64String(Text(r,"payload"));signature=Convert.FromBase64String(Text(r,"signature"));}catch(FormatException){throw Invalid();}
 // A 3072-bit key gives 3072/8 = 384-byte signatures, so any other length or key size is refused.
 // The payload is parsed only after its PKCS#1 SHA-256 signature verifies.
 if(payload.Length>MaxPayloadBytes||payload.Length==0||signature.Length!=384||key.KeySize!=3072||!key.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw Invalid();using JsonDocument pd=Parse(payload);var p=pd.RootElement;int sequence=Integer(p,"sequence");string id=Text(p,"releaseId");
 // publishedUtc must have whole seconds or up to seven fraction digits and a literal Z. The parsed
 // time is discarded.
 if(Integer(p,"schema")!=1||Text(p,"channel")!="stable"||sequence<1||id.Length>128||id.Length==0||id.AsEnumerable().Any(char.IsControl)||!DateTimeOffset.TryParseExact(Text(p,"publishedUtc"),["yyyy-MM-dd'T'HH:mm:ss'Z'","yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"],System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out _))throw Invalid();
 // Notes may hold up to 100 strings of at most 8192 characters each.
 var notes=p.GetProperty("notes");if(notes.ValueKind!=JsonValueKind.Array||notes.GetArrayLength()>100||notes.EnumerateArray().Any(n=>n.ValueKind!=JsonValueKind.String||n.GetString()!.Length>8192))throw Invalid();var targets=p.GetProperty("targets");if(targets.ValueKind!=JsonValueKind.Object)throw Invalid();ReleaseTarget? windows=null;
 // A build may not exceed the release sequence, so build 37 needs sequence 37 or higher. Platform
 // names other than windows-x64, android and web fail MatchesTarget. Only the windows-x64 target
 // is kept, and android adds package, SDK and certificate checks.
 foreach(var item in targets.EnumerateObject()){var value=item.Value;string version=Text(value,"version");int build=Integer(value,"build");string sha=Text(value,"sha256");if(!Regex.IsMatch(version,"^\\d{1,5}\\.\\d{1,5}\\.\\d{1,5}$")||!Version.TryParse(version,out _)||build<1||sequence<build||!Regex.IsMatch(sha,"^[0-9a-f]{64}$")||!value.GetProperty("size").TryGetInt64(out var size)||size<1||size>MaxPackageBytes)throw Invalid();var url=new Uri(Text(value,"url"),UriKind.Absolute);if(!MatchesTarget(url,item.Name,version,build))throw Invalid();if(item.Name=="android"&&(Text(value,"packageId")!="com.selbenor.player"||Integer(value,"minSdk")is < 1 or>1000||!Regex.IsMatch(Text(value,"certificateSha256"),"^[0-9a-f]{64}$")))throw Invalid();if(item.Name=="windows-x64")windows=new(version,build,url,sha,size);}
 return new(sequence,id,Convert.ToHexString(SHA256.HashData(payload)),windows,envelope.ToArray());
 }
 /// <summary>
 /// Build numbers must start with 1-9, so paths with b0 or b012 never match.
 /// </summary>
 public static bool IsArtifact(Uri url)=>IsTrustedOrigin(url)&&Regex.IsMatch(url.AbsolutePath,@"^/releases/\d{1,5}\.\d{1,5}\.\d{1,5}-b[1-9]\d{0,9}/(?:SELBENOR-Setup\.exe|SELBENOR\.apk|SELBENOR-Web\.zip)$",RegexOptions.CultureInvariant);
 /// <summary>
 /// Example: windows-x64, version 1.4.2 and build 37 require exactly
 /// /releases/1.4.2-b37/SELBENOR-Setup.exe.
 /// </summary>
 public static bool MatchesTarget(Uri url,string platform,string version,int build){string? file=platform switch{"windows-x64"=>"SELBENOR-Setup.exe","android"=>"SELBENOR.apk","web"=>"SELBENOR-Web.zip",_=>null};return file!=null&&IsArtifact(url)&&url.AbsolutePath==$"/releases/{version}-b{build}/{file}";}
 public static bool IsAllowedHttps(Uri url)=>IsTrustedOrigin(url)&&(url.AbsolutePath=="/selbenor-update.json"||IsArtifact(url));
 /// <summary>
 /// Requiring OriginalString to equal AbsoluteUri rejects any URL that Uri would normalize.
 /// Excluding percent signs and backslashes blocks escaped path forms, so the prefix and path
 /// checks see the text the Uri resolves to.
 /// </summary>
 private static bool IsTrustedOrigin(Uri url)=>url.IsAbsoluteUri&&url.Scheme=="https"&&url.Port==443&&url.UserInfo.Length==0&&url.Fragment.Length==0&&url.Query.Length==0&&url.OriginalString.StartsWith(Origin+"/",StringComparison.Ordinal)&&url.OriginalString==url.AbsoluteUri&&!url.OriginalString.Contains('%')&&!url.OriginalString.Contains('\\');
 /// <summary>
 /// The document is disposed on any failure after parsing, so a returned document belongs to the
 /// caller, who must dispose it.
 /// </summary>
 private static JsonDocument Parse(byte[] bytes){var doc=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=24,AllowTrailingCommas=false,CommentHandling=JsonCommentHandling.Disallow});try{CheckUnique(doc.RootElement);if(doc.RootElement.ValueKind!=JsonValueKind.Object)throw Invalid();return doc;}catch{doc.Dispose();throw;}}
 /// <summary>
 /// Names are compared ignoring case, so keys that differ only in case are refused at every nesting
 /// level.
 /// </summary>
 private static void CheckUnique(JsonElement value){if(value.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var property in value.EnumerateObject()){if(!names.Add(property.Name))throw Invalid();CheckUnique(property.Value);}}else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())CheckUnique(item);}
 private static string Text(JsonElement value,string name)=>value.GetProperty(name).ValueKind==JsonValueKind.String?value.GetProperty(name).GetString()! : throw Invalid();
 /// <summary>
 /// Fractional numbers and numbers beyond Int32 range are refused.
 /// </summary>
 private static int Integer(JsonElement value,string name)=>value.GetProperty(name).TryGetInt32(out int number)?number:throw Invalid();
 private static InvalidDataException Invalid()=>new("The update could not be verified.");
}
public sealed record UpdateReceipt(int PreviousBuild,int ExpectedBuild,int Sequence,string Version,string InstallDirectory,string Phase,string? Failure=null);
/// <summary>
/// The defaults describe a ledger with no sequence recorded, an empty hash and no pending receipt.
/// </summary>
public sealed record UpdateLedger(int HighestSequence=0,string PayloadHash="",UpdateReceipt? Pending=null);

// Stand-in for the Lite release feed that LiteReleaseUpdater polls: GET /api/lite-update answers
// {Enabled, Version, Url, Sha256} for one package file, which is served at Url. HTTPS only, as
// the updater refuses http, on a self-signed certificate for 127.0.0.1/localhost made at start.
// dotnet run --project stubs/feed -- --urls https://127.0.0.1:5443 --package PATH --version X.Y.Z
//   [--disabled] [--cert-out PATH]   (--cert-out writes the certificate PEM for the client to trust)
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

// --disabled is a bare switch, which the configuration's command-line reader would pair with the next argument.
bool enabled = !args.Contains("--disabled");
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--disabled").ToArray());
string package = builder.Configuration["package"] ?? throw new ArgumentException("--package PATH is required.");
string version = builder.Configuration["version"] ?? throw new ArgumentException("--version X.Y.Z is required.");
string sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package)));
string url = "/packages/RenviRel.lite." + version + ".exe";

using var rsa = RSA.Create(2048);
// A fresh subject per start: Mono's cert-sync files trusted roots by subject hash, and two
// certificates under one subject cancel each other out on re-import.
var request = new CertificateRequest("CN=RenviRel feed stand-in " + Guid.NewGuid().ToString("N")[..8], rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost"); names.AddIpAddress(IPAddress.Loopback);
// Mono 6.8's BoringSSL matches an address host against DNS names only, so the address is a DNS name too.
names.AddDnsName("127.0.0.1");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
if (builder.Configuration["cert-out"] is string certOut) File.WriteAllText(certOut, certificate.ExportCertificatePem() + "\n");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));

var app = builder.Build();
// The updater reads the feed with JavaScriptSerializer into PascalCase properties; keep the names as declared.
app.MapGet("/api/lite-update", () => Results.Json(new { Enabled = enabled, Version = version, Url = url, Sha256 = sha256 }, new JsonSerializerOptions()));
app.MapGet(url, () => Results.File(Path.GetFullPath(package), "application/octet-stream"));
app.Run();

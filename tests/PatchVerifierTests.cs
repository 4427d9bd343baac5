using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace SolroDex.Tests;

/// <summary>
/// The verifier as VerifyPatch runs it: both resources taken out of the built SolroDex.exe into a
/// staging folder, and the verifier started with the installer's argument order. It runs on this
/// SDK's .NET through `dotnet exec`, while the test holds the archive open as the installer does.
/// </summary>
public sealed class PatchVerifierTests : IDisposable
{
    private readonly string _staging = Directory.CreateTempSubdirectory("pridaro-patch-").FullName;
    private readonly ECDsa _releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public PatchVerifierTests()
    {
        string installer = typeof(PatchVerifierTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "Installer").Value!;
        Assembly current = Assembly.LoadFrom(installer);
        foreach (string name in new[] { "patch-public.key", "wyvern-patch-verifier.exe" })
            using (Stream input = current.GetManifestResourceStream(name)!)
            using (var output = new FileStream(Path.Combine(_staging, name), FileMode.CreateNew))
                input.CopyTo(output);
        ECParameters key = _releaseKey.ExportParameters(false);
        File.WriteAllBytes(Path.Combine(_staging, "test-public.key"), [4, .. key.Q.X!, .. key.Q.Y!]);
    }

    public void Dispose()
    {
        _releaseKey.Dispose();
        Directory.Delete(_staging, true);
    }

    /// <summary>Makes patch.zip with its manifest and the manifest's signature by the test's key.</summary>
    private string[] SignedPatch(string variant, int release)
    {
        string archive = Path.Combine(_staging, "patch.zip"), manifest = Path.Combine(_staging, "manifest.json");
        string signature = Path.Combine(_staging, "manifest.sig");
        using (var zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
        using (var entry = new StreamWriter(zip.CreateEntry("system/Interface.u").Open()))
            entry.Write("patched interface");
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(archive)));
        File.WriteAllText(manifest, $"{{\"release\": {release}, \"variant\": \"{variant}\", \"sha256\": \"{sha256}\"}}");
        File.WriteAllBytes(signature, _releaseKey.SignData(File.ReadAllBytes(manifest), HashAlgorithmName.SHA256));
        return [manifest, signature, archive];
    }

    private (int ExitCode, string Output) Verify(string key, string[] patch, string variant, ulong minimum)
    {
        string runtime = Path.Combine(AppContext.BaseDirectory, "SolroDex.Tests.runtimeconfig.json");
        string verifier = Path.Combine(_staging, "wyvern-patch-verifier.exe");
        var start = new ProcessStartInfo("dotnet",
            $"exec --runtimeconfig \"{runtime}\" \"{verifier}\" \"{Path.Combine(_staging, key)}\" \"{patch[0]}\" \"{patch[1]}\" \"{patch[2]}\" {variant} {minimum}")
        { WorkingDirectory = _staging, RedirectStandardOutput = true };
        using (new FileStream(patch[2], FileMode.Open, FileAccess.Read, FileShare.Read))
        using (Process verification = Process.Start(start)!)
        {
            string output = verification.StandardOutput.ReadToEnd().Trim();
            verification.WaitForExit();
            return (verification.ExitCode, output);
        }
    }

    [Fact]
    public void SignedPatchIsVerifiedWithItsRelease()
    {
        // The minimum equals the release, as when Reinstall installs the same release again.
        Assert.Equal((0, "Verified PridaRo patch release 31"), Verify("test-public.key", SignedPatch("normal", 31), "normal", 31));
    }

    [Fact]
    public void PatchThatDoesNotMatchIsRefused()
    {
        // Each patch is made anew in the same files, just before it is verified.
        var refusals = new List<(int ExitCode, string Output)>
        {
            Verify("test-public.key", SignedPatch("reverse", 31), "normal", 26),
            Verify("test-public.key", SignedPatch("normal", 31), "normal", 32),
            Verify("patch-public.key", SignedPatch("normal", 31), "normal", 26),
        };
        string[] patch = SignedPatch("normal", 31);
        File.AppendAllText(patch[2], "changed after signing");
        refusals.Add(Verify("test-public.key", patch, "normal", 26));
        Assert.All(refusals, r => Assert.True(r.ExitCode != 0 && !r.Output.Contains("Verified"), r.Output));
    }
}

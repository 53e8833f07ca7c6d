using System.Security.Cryptography.X509Certificates;
using DevCertManager.Services.Ca;
using DevCertManager.Services.Common;
using DevCertManager.Services.UserCerts;

namespace DevCertManager.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly DevCertificateAuthority _authority = DevCertificateAuthority.LoadEmbedded();

    public void Dispose() => _authority.Dispose();

    [Fact]
    public void GenerateFilesWritesATwoLevelChainThatLoadsBack()
    {
        var folder = Directory.CreateTempSubdirectory("devcert-ca");
        try
        {
            var files = CaGenerator.GenerateFiles(folder.FullName);

            Assert.Equal(["dev-root-ca.pfx", "dev-issuing-ca.pfx"], files.Select(Path.GetFileName));
            using var authority = DevCertificateAuthority.Load(File.ReadAllBytes(files[0]), File.ReadAllBytes(files[1]));
            Assert.Equal(CertificateNames.RootSubject, authority.Root.Subject);
            Assert.Equal(authority.Root.Subject, authority.Issuing.Issuer);
            Assert.True(authority.Issuing.HasPrivateKey);

            using var chain = new X509Chain();
            // With revocation off and only this root trusted, the build depends on the two CA
            // certificates alone, not on the machine stores.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(authority.Root);
            Assert.True(chain.Build(authority.Issuing));
            // The chain has two elements, issuing then root, with no further intermediate.
            Assert.Equal(2, chain.ChainElements.Count);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void ExportPfxHoldsTheKeyAndThePublicCaChain()
    {
        using var certificate = TestCertificates.Issue(_authority, "Pfx Dev");
        // GetTempFileName already creates an empty file, so the export has to write over an
        // existing path.
        var path = Path.GetTempFileName();
        try
        {
            new CertificateExporter(_authority).ExportPfx(certificate, path);

            // The PFX is protected with the password "dev".
            var exported = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, "dev");
            string[] expected = [certificate.Thumbprint, _authority.Issuing.Thumbprint, _authority.Root.Thumbprint];
            // The chain may be stored in any order, so both sides are sorted.
            Assert.Equal(expected.Order(), exported.Select(c => c.Thumbprint).Order());
            Assert.True(exported.Single(c => c.Thumbprint == certificate.Thumbprint).HasPrivateKey);
            Assert.All(exported.Where(c => c.Thumbprint != certificate.Thumbprint), c => Assert.False(c.HasPrivateKey));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void EvaluateReportsDatesBeforeTheChain()
    {
        var now = DateTimeOffset.Now;
        using var expired = TestCertificates.Issue(_authority, "Old", notBefore: now.AddYears(-2), notAfter: now.AddDays(-1));
        using var future = TestCertificates.Issue(_authority, "Future", notBefore: now.AddDays(30), notAfter: now.AddYears(1));
        using var current = TestCertificates.Issue(_authority, "Current");
        using var root = _authority.RootPublic();
        using var issuing = _authority.IssuingPublic();

        // Both CAs are supplied and trusted here. The date result must still win over the chain
        // result.
        Assert.Equal(CertificateValidity.Expired, CertificateStatus.Evaluate(expired, [root], [issuing]));
        Assert.Equal(CertificateValidity.NotYetValid, CertificateStatus.Evaluate(future, [root], [issuing]));
        // The root is only an extra store certificate, not a trust anchor, so the chain ends
        // untrusted.
        Assert.Equal(CertificateValidity.UntrustedRoot, CertificateStatus.Evaluate(current, extraStore: [issuing, root]));
        Assert.Equal(CertificateValidity.Valid, CertificateStatus.Evaluate(current, [root], [issuing]));
    }

    [Fact]
    public void IsCreatedByToolNeedsTheToolsOuAndOrganization()
    {
        using var ours = TestCertificates.Issue(_authority, "Ours");
        using var otherOrganization = TestCertificates.Issue(_authority, "Theirs", organization: "Other Org");

        Assert.True(CertificateInfo.IsCreatedByTool(ours));
        Assert.False(CertificateInfo.IsCreatedByTool(otherOrganization));
        // The root was also made by the tool, but it lacks the tool's OU and organization and so
        // does not count.
        Assert.False(CertificateInfo.IsCreatedByTool(_authority.Root));
    }

    [Fact]
    public void DeleteRefusesACertificateTheToolDidNotCreate()
    {
        const string storeName = "DevCertTests.Refuse";
        var service = new UserCertificateStoreService(StoreLocation.CurrentUser, storeName);
        using var foreign = TestCertificates.Issue(_authority, "Theirs", organization: "Other Org");
        TestCertificates.Add(storeName, foreign);
        try
        {
            // A foreign certificate that is found throws and stays in the store. A thumbprint not
            // in the store just returns false.
            Assert.Throws<InvalidOperationException>(() => service.Delete(foreign.Thumbprint));
            Assert.Equal([foreign.Thumbprint], TestCertificates.Thumbprints(storeName));
            Assert.False(service.Delete(_authority.Root.Thumbprint));
        }
        finally
        {
            TestCertificates.Clear(storeName);
        }
    }

    [Fact]
    public void GetValidityCountsWholeDaysFromThePreset()
    {
        // A time past midnight shows that every preset counts from the start of the day. With now
        // = 2030-06-10 14:37 the default is 2030-06-09 00:00 to 2032-06-10.
        var now = new DateTime(2030, 6, 10, 14, 37, 0);
        var today = new DateTimeOffset(now.Date);
        var options = new CertificateOptions { Name = "Jo" };

        Assert.Equal((today.AddDays(-1), today.AddYears(2)), UserCertificateFactory.GetValidity(options, now));
        // Expired runs from 2029-06-09 to 2030-06-09, ending one day before today.
        Assert.Equal((today.AddYears(-1).AddDays(-1), today.AddDays(-1)),
            UserCertificateFactory.GetValidity(options with { Validity = ValidityOption.Expired }, now));
        // NotYetValid starts 30 days out, on 2030-07-10, and lasts two years from there.
        Assert.Equal((today.AddDays(30), today.AddDays(30).AddYears(2)),
            UserCertificateFactory.GetValidity(options with { Validity = ValidityOption.NotYetValid }, now));

        var custom = options with { Validity = ValidityOption.Custom, CustomNotBefore = now.Date, CustomNotAfter = now.Date.AddDays(5) };
        Assert.Equal((today, today.AddDays(5)), UserCertificateFactory.GetValidity(custom, now));
        // Custom needs both dates; a missing end throws instead of falling back to a preset.
        Assert.Throws<ArgumentException>(() => UserCertificateFactory.GetValidity(custom with { CustomNotAfter = null }, now));
    }

    [Fact]
    public void CommonNameNumbersOnlyBatches()
    {
        var options = new CertificateOptions { Name = "Jo" };

        Assert.Equal("Jo", UserCertificateFactory.CommonName(options, 1));
        // A single certificate keeps the bare name. In a batch of 12, number 3 becomes "#03".
        Assert.Equal("Jo #03", UserCertificateFactory.CommonName(options with { Count = 12 }, 3));
    }
}

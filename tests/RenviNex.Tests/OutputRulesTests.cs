/*
 * Tests output-path rules, the SaveGuard checks run before writing, numbering of copy names, and
 * certificate filtering. Each SaveGuard case changes one condition on real files in a fresh folder
 * and then undoes it before the next.
 */
using System.Security.Cryptography.X509Certificates;
using RenviNex.Models;
using RenviNex.Services;

namespace RenviNex.Tests;

public class OutputRulesTests
{
    [Fact]
    public void OutputPathFollowsTheFolderAndFileNameModes()
    {
        var source = Path.Combine("/docs", "plan.pdf");
        // Every other field is fixed, so only the two modes vary; for example, SameFolder with
        // Suffix turns /docs/plan.pdf into /docs/plan_ok.pdf.
        string PathFor(FolderMode folder, FileNameMode name) => OutputPathHelper.DetermineOutputPath(source, new AppSettings
        {
            FolderMode = folder, FileNameMode = name, SubFolderName = "signés", CustomDirectory = "/out", FileSuffix = "_ok", FilePrefix = "ok_"
        });

        Assert.Equal(Path.Combine("/docs", "plan_ok.pdf"), PathFor(FolderMode.SameFolder, FileNameMode.Suffix));
        Assert.Equal(Path.Combine("/docs", "signés", "ok_plan.pdf"), PathFor(FolderMode.SubFolder, FileNameMode.Prefix));
        // Overwrite keeps the name "plan.pdf" but moves the file into the custom folder.
        Assert.Equal(Path.Combine("/out", "plan.pdf"), PathFor(FolderMode.CustomFolder, FileNameMode.Overwrite));
        // SameFolder with Overwrite gives back the source path itself.
        Assert.Equal(source, PathFor(FolderMode.SameFolder, FileNameMode.Overwrite));
    }

    [Fact]
    public void SaveGuardBlocksAChangedSourceAReadOnlyOutputAndALockedOutput()
    {
        var dir = TestEnvironment.NewFolder();
        var source = TestFiles.MakePdf(Path.Combine(dir, "a.pdf"), 1);
        // The fingerprint is taken before the edit below, so appending bytes makes the source
        // differ from it.
        var fingerprint = SourceFingerprint.Capture(source);
        var output = Path.Combine(dir, "a_signed.pdf");

        Assert.True(SaveGuard.Evaluate(source, fingerprint, output).CanSave);

        File.AppendAllText(source, "%changed");
        var changed = SaveGuard.Evaluate(source, fingerprint, output);
        Assert.Equal(SaveBlockReason.SourceChanged, changed.Reason);
        Assert.True(changed.IsSourceProblem);
        // Taking a new fingerprint means the later checks test only the output file.
        fingerprint = SourceFingerprint.Capture(source);

        File.WriteAllText(output, "old");
        File.SetAttributes(output, FileAttributes.ReadOnly);
        var readOnly = SaveGuard.Evaluate(source, fingerprint, output);
        Assert.Equal(SaveBlockReason.OutputReadOnlyAttr, readOnly.Reason);
        Assert.False(readOnly.CanSave || readOnly.IsSourceProblem);
        File.SetAttributes(output, FileAttributes.Normal);

        // FileShare.None makes the output count as locked while this stream is open; once it is
        // disposed, saving is allowed again.
        using (new FileStream(output, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(SaveBlockReason.OutputLocked, SaveGuard.Evaluate(source, fingerprint, output).Reason);
        Assert.True(SaveGuard.Evaluate(source, fingerprint, output).CanSave);
    }

    [Fact]
    public void CopyPathSkipsNamesThatExist()
    {
        var dir = TestEnvironment.NewFolder();
        var source = Path.Combine(dir, "plan.pdf");
        // "plan (1).pdf" already exists, so the copy path moves on to "(2)".
        File.WriteAllText(Path.Combine(dir, "plan (1).pdf"), "");
        Assert.Equal(Path.Combine(dir, "plan (2).pdf"), SaveGuard.BuildCopyPath(source));
    }

    [Fact]
    public void CertificateServiceListsSigningCertificatesOnly()
    {
        // These certificates go into the current-user store, which lives under the temporary home.
        var signing = SigningTests.AddCertificate("Liste Avec Clé");
        var noKey = SigningTests.AddCertificate("Liste Sans Clé", withKey: false);
        // daysValid -1 ends validity yesterday, so the certificate has expired.
        var expired = SigningTests.AddCertificate("Liste Expiré", daysValid: -1);
        var service = new CertificateService();

        var listed = service.GetAvailableCertificates();
        var info = Assert.Single(listed, c => c.Thumbprint == signing.Thumbprint);
        Assert.Equal("Liste Avec Clé", info.SubjectName);
        Assert.DoesNotContain(listed, c => c.Thumbprint == noKey.Thumbprint);
        Assert.True(service.IsCertificateValidForSigning(signing.Thumbprint));
        Assert.False(service.IsCertificateValidForSigning(expired.Thumbprint));
        Assert.False(service.IsCertificateValidForSigning(noKey.Thumbprint));
    }
}

/*
 * Checks the module zips that Templates builds, one for each supported Odoo major from 17 to 20,
 * and that each zip's files follow its version.
 */
using System.IO.Compression;
using GalroRio.Views;

namespace GalroRio.Tests;

public class ModuleTests
{
    /// <summary>
    /// Reads a zip entry as text; the entry must exist, because a null from GetEntry fails at Open.
    /// </summary>
    static string Read(ZipArchive zip, string name) =>
        new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();

    [Fact]
    public void Module_OneZipPerOdooVersion()
    {
        Assert.Equal([17, 18, 19, 20], Templates.ModuleVersions());
    }

    /// <summary>Each version's zip follows that Odoo: access file of 20, tree views of 17, and the
    /// e-Tax module's version starting with the Odoo version.</summary>
    [Fact]
    public void Module_ZipsFollowTheirOdooVersion()
    {
        using (var z20 = new ZipArchive(Templates.Module(20)))
        {
            Assert.NotNull(z20.GetEntry("garnotra_report/security/ir.access.csv"));
            Assert.Null(z20.GetEntry("garnotra_report/security/ir.model.access.csv"));
            Assert.Contains("'security/ir.access.csv'", Read(z20, "garnotra_report/__manifest__.py"));
        }
        using (var z17 = new ZipArchive(Templates.Module(17)))
        {
            string views = Read(z17, "garnotra_report/views/design_views.xml");
            Assert.Contains("<tree>", views);
            Assert.DoesNotContain("<list", views);
        }
        foreach (var v in Templates.ModuleVersions())
        {
            using var zip = new ZipArchive(Templates.Module(v));
            // In every zip, the e-Tax module's manifest version must begin with that Odoo major,
            // as in 18.0.1.
            Assert.Contains($"'version': '{v}.0.1.", Read(zip, "garnotra_report_etax/__manifest__.py"));
        }
    }
}

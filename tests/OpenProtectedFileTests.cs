/*
 * Checks how a protected package is opened. The licence request goes to the server named in the
 * package header and a refusal becomes an exception, the payload decrypts only with its key, a
 * plain PDF is rejected, and the screen watermark is drawn on every page. Packages come from
 * TestData, which encrypts a generated PDF and wraps it in JSON whose header holds the server URL,
 * grant token grant-7 and document id doc-7. Watermarked output is checked with two PDF libraries,
 * one for the page count and one for the extracted text.
 */
using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharpCore.Pdf.IO;

namespace SecurePdfViewer.Tests;

public class OpenProtectedFileTests
{
    [Fact]
    public async Task PackageFileAsksItsServerForALicenceAndGetsTheRefusal()
    {
        // The handler ignores path and body and always refuses with 403 and an error field, so the
        // test can check that the message passes through and that exactly one request was made.
        using var server = new TestServer((_, _) => (403, "{\"error\": \"This device has no licence for the document.\"}"));
        var path = Path.GetTempFileName();
        File.WriteAllText(path, TestData.Package(server.Url, TestData.Encrypt(TestData.Pdf(1))));

        // This overload reads the package from a path on disk, while the other tests pass bytes
        // together with a display name.
        var package = SecurePackage.Load(path);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new LicenseClient().RequestLicenseAsync(package, DeviceIdentity.Current()));

        Assert.Equal("This device has no licence for the document.", error.Message);
        var request = Assert.Single(server.Requests);
        Assert.Equal("/api/viewer/license", request.Path);
        // The grant token and document id from the header must appear in the request body, in this
        // order and with no spaces.
        Assert.Contains("\"grantToken\":\"grant-7\",\"documentId\":\"doc-7\"", request.Body);
    }

    /// <summary>
    /// Neither a JSON body without an error field nor a non-JSON body supplies a message, so both
    /// fall back to the text with status 403.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("Forbidden")]
    public async Task RefusalWithoutErrorTextGivesTheStatusCode(string body)
    {
        using var server = new TestServer((_, _) => (403, body));
        var package = SecurePackage.Load(Encoding.UTF8.GetBytes(TestData.Package(server.Url, TestData.Encrypt(TestData.Pdf(1)))), "link");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new LicenseClient().RequestLicenseAsync(package, DeviceIdentity.Current()));

        Assert.Equal("Server rejected the request (403).", error.Message);
    }

    [Fact]
    public void PayloadDecryptsToThePdfWithItsKeyOnly()
    {
        var pdf = TestData.Pdf(1);
        var cipher = TestData.Encrypt(pdf);
        var package = SecurePackage.Load(Encoding.UTF8.GetBytes(TestData.Package("http://127.0.0.1/", cipher)), "test.securepdf");
        // The library payload carries its own key, so its Decrypt takes no argument, whereas the
        // package needs the key handed in.
        var libraryPayload = new CustomerPayload { Key = cipher.Key, Iv = cipher.Iv, Data = cipher.Data };

        Assert.Equal(pdf, package.Decrypt(cipher.Key));
        Assert.Equal(pdf, libraryPayload.Decrypt());
        // A fixed block, so that the wrong (all-zero) key always meets bad padding, not 1 time in 256 a valid one.
        var zeroKey = Convert.ToBase64String(new byte[32]);
        Assert.Throws<InvalidDataException>(() => SecurePackage.Decrypt(zeroKey, Convert.ToBase64String(new byte[16]), "3MtOV+wbqcUcWxJM+Sw7XA=="));
    }

    [Fact]
    public void FileThatIsNotAPackageIsRefused()
    {
        // Raw PDF bytes are not a package, and the error message quotes the display name passed
        // in.
        var error = Assert.Throws<InvalidDataException>(() => SecurePackage.Load(TestData.Pdf(1), "report.pdf"));

        Assert.Equal("'report.pdf' is not a secure PDF package.", error.Message);
    }

    [Fact]
    public void WatermarkNamesTheLicenseeAndDeviceOnEveryPage()
    {
        var license = new LicenseResponse { CustomerName = "Jane Roe", CustomerEmail = "jane@example.com" };
        var device = DeviceIdentity.Current();

        // Two pages are used so that the watermark is checked beyond the first page.
        var marked = ScreenWatermarkPdf.Create(TestData.Pdf(2), license, device);

        using var document = PdfReader.Open(new MemoryStream(marked), PdfDocumentOpenMode.ReadOnly);
        Assert.Equal(2, document.PageCount);
        using var reader = DocLib.Instance.GetDocReader(marked, new PageDimensions(1));
        // Each page's text must hold the customer name, the email, " - " and the device name, in
        // that order.
        for (var page = 0; page < 2; page++)
        {
            using var pageReader = reader.GetPageReader(page);
            Assert.Contains($"Jane Roe jane@example.com - {device.Name}", pageReader.GetText());
        }
    }
}

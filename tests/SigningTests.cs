using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn2;
using OutlookAddIn2.Properties;
using UglyToad.PdfPig;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class SigningTests
    {
        /// <summary>
        /// Both bodies are set, so each test can tell which one the signature went into.
        /// </summary>
        private readonly MailItem mail = new MailItem { HTMLBody = "<p>Ciao</p>", Body = "Ciao" };
        private readonly Ribbon1 ribbon;

        public SigningTests()
        {
            // The fixture's registered pair, so the server accepts the signing.
            Settings.Default.Email = ServerFixture.Email;
            Settings.Default.SecretKey = ServerFixture.Key;
            var outlook = new Microsoft.Office.Interop.Outlook.Application { Inspector = new Inspector { CurrentItem = mail } };
            ribbon = (Ribbon1)new ThisAddIn(outlook).RequestRibbon();
        }

        [Fact]
        public void TextSignatureAppendsBlockWithQrCodeAndVerificationLinkToHtmlBody()
        {
            var shown = Ui.Run(() => ribbon.ICTDCALButtonCertificaTXTClick(null), DialogResult.OK);

            Assert.Equal(new[] { "ICT Signer: Firma testo aggiunta alla mail!" }, shown);
            Assert.StartsWith("<p>Ciao</p>", mail.HTMLBody);
            Assert.Contains("<img src='data:image/png;base64,", mail.HTMLBody);
            // 36 characters of hex digits and hyphens is a Guid in its default form.
            Assert.Matches($"<a href='{ServerFixture.Url}\\?document=[0-9a-f-]{{36}}'>", mail.HTMLBody);
            Assert.Contains($"Utente: {System.Environment.UserDomainName}\\{System.Environment.UserName}<br>", mail.HTMLBody);
            Assert.Contains($"Email: {ServerFixture.Email}", mail.HTMLBody);
        }

        [Fact]
        public void PdfSignatureAttachesTheServersPdf()
        {
            string note = Path.Combine(Path.GetTempPath(), "nota.txt");
            File.WriteAllText(note, "ciao");
            mail.Attachments.Add(note, OlAttachmentType.olByValue, 1, "nota.txt");

            var shown = Ui.Run(() => ribbon.ICTDCALButtonCertificaPDFClick(null), DialogResult.OK);

            Assert.Equal(new[] { "ICT Signer: PDF firmato allegato alla mail!" }, shown);
            // Outlook collections count from 1: item 1 is the note, item 2 the signed PDF.
            var pdf = mail.Attachments[2];
            Assert.Matches("^firma-digitale-[0-9a-f-]{36}\\.pdf$", pdf.FileName);
            string saved = Path.GetTempFileName();
            pdf.SaveAsFile(saved);
            using (var document = PdfDocument.Open(File.ReadAllBytes(saved)))
            {
                string text = string.Join(" ", document.GetPages().Select(p => p.Text));
                // "firma-digitale-" is 15 characters, so characters 15 to 50 are the Guid.
                Assert.Contains(pdf.FileName.Substring(15, 36), text);
                Assert.Contains(ServerFixture.Email, text);
                // 4 B are the four bytes of "ciao".
                Assert.Contains("nota.txt (4 B)", text);
            }
        }

        [Fact]
        public void RefusalsLeaveTheMailUnchanged()
        {
            // An empty key counts as missing configuration; a wrong one reaches the server and is
            // refused there.
            Settings.Default.SecretKey = "";
            var shown = Ui.Run(() => ribbon.ICTDCALButtonCertificaTXTClick(null), DialogResult.OK);
            Assert.Equal(new[] { "Errore: Configurazione non trovata. Configura l'add-in prima di procedere." }, shown);

            Settings.Default.SecretKey = "sbagliata";
            shown = Ui.Run(() => ribbon.ICTDCALButtonCertificaPDFClick(null), DialogResult.OK);
            Assert.Equal(new[] { "ICT Signer: Errore: Email o chiave non valide" }, shown);

            Assert.Equal("<p>Ciao</p>", mail.HTMLBody);
            Assert.Equal(0, mail.Attachments.Count);
        }

        [Fact]
        public void SecondSignatureAnsweredNoAddsNothing()
        {
            Ui.Run(() => ribbon.ICTDCALButtonCertificaTXTClick(null), DialogResult.OK);
            Ui.Run(() => ribbon.ICTDCALButtonCertificaPDFClick(null), DialogResult.OK);
            string body = mail.HTMLBody;

            // No is the answer to signing again.
            var shown = Ui.Run(() => ribbon.ICTDCALButtonCertificaTXTClick(null), DialogResult.No);
            shown.AddRange(Ui.Run(() => ribbon.ICTDCALButtonCertificaPDFClick(null), DialogResult.No));

            // Only the text before the first colon, the title, is compared.
            Assert.Equal(new[] { "Firma già presente", "Firma già presente" }, shown.Select(s => s.Split(':')[0]));
            Assert.Equal(body, mail.HTMLBody);
            Assert.Equal(1, mail.Attachments.Count);
        }

        [Fact]
        public void PlainTextMailGetsThePlainTextSignature()
        {
            // Plain format sends the signature to Body and leaves HTMLBody as it was.
            mail.BodyFormat = OlBodyFormat.olFormatPlain;

            Ui.Run(() => ribbon.ICTDCALButtonCertificaTXTClick(null), DialogResult.OK);

            Assert.Equal("<p>Ciao</p>", mail.HTMLBody);
            Assert.StartsWith("Ciao", mail.Body);
            Assert.Contains("FIRMA DIGITALE GENERATA DA SIGN-AUTH NORBETRA.AL", mail.Body);
            Assert.Contains($"Oppure visita: {ServerFixture.Url}?document=", mail.Body);
            Assert.DoesNotContain("<", mail.Body);
        }
    }
}

/*
 * Supplies the mail-compose ribbon and handles its buttons, which sign the open message through a
 * remote server. Both signing buttons take the same path: check for an earlier signature, require
 * a stored email and key, gather machine details and the attachment list into a dictionary, POST
 * it as JSON and check the reply's success flag. The text button then appends an HTML block with a
 * QR code for the returned verification URL, while the PDF button downloads a PDF by the returned
 * uuid and attaches it. All requests share one HttpClient and the server URL read at construction,
 * and failures surface as message boxes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Core;
using OutlookAddIn2.Properties;
using QRCoder;

namespace OutlookAddIn2
{
    [ComVisible(true)]
    public class Ribbon1 : IRibbonExtensibility
    {
        private IRibbonUI ribbon;
        /// <summary>
        /// Created once in the constructor and reused for both the JSON POST and the PDF download;
        /// each request times out after 30 seconds.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Read once when the instance is created, so a later change to this setting does not reach
        /// this instance; it is also the base of the PDF download URL.
        /// </summary>
        private string serverUrl = Settings.Default.ServerUrl;

        public Ribbon1()
        {
            httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            // This is a process-wide static setting of the .NET networking stack, so it applies to
            // every connection the add-in process opens, not just this client.
            System.Net.ServicePointManager.SecurityProtocol =
            System.Net.SecurityProtocolType.Tls |
            System.Net.SecurityProtocolType.Tls11 |
            System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Office asks per ribbon type; only the mail compose window gets the embedded XML, and
        /// every other ribbon ID gets null, so no custom UI is shown there.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            if (ribbonID == "Microsoft.Outlook.Mail.Compose")
            {
                return GetResourceText("OutlookAddIn2.Ribbon1.xml");
            }
            return null;
        }

        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            // Stores the ribbon interface that Office hands over once the custom UI has loaded.
            ribbon = ribbonUI;
        }

        // Button 1: Firma con Testo
        public async void ICTDCALButtonCertificaTXTClick(IRibbonControl control)
        {
            // Nothing awaits this async void handler, so errors after an await must be caught
            // here; the finally resets the wait cursor on every exit, including the early returns.
            try
            {
                // Works only on the message in the active compose window; with no inspector or a
                // non-mail item the click does nothing.
                var inspector = Globals.ThisAddIn.Application.ActiveInspector();
                if (inspector != null)
                {
                    var mail = inspector.CurrentItem as MailItem;
                    if (mail != null)
                    {
                        // Controlla se esiste già una firma
                        if (HasExistingSignature(mail))
                        {
                            // Asks before signing again; answering No returns before the wait
                            // cursor is set.
                            var result = MessageBox.Show(
                            "È già presente una firma NORBETRA.AL in questa mail. " +
                            "Vuoi aggiungerne un'altra?",
                            "Firma già presente",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                            if (result == DialogResult.No)
                                return;
                        }

                        Cursor.Current = Cursors.WaitCursor;

                        var configData = new ConfigData();
                        // Both email and key must be non-empty, since both go into the request
                        // payload and the email also appears in the signature text.
                        if (configData == null || string.IsNullOrEmpty(configData.Email) || string.IsNullOrEmpty(configData.Chiave))
                        {
                            MessageBox.Show(
                                "Configurazione non trovata. Configura l'add-in prima di procedere.",
                                "Errore",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }

                        // Raccolta dati
                        var deviceInfo = CollectDeviceInfo();
                        // Add throws on a duplicate key, so these keys must stay distinct from the
                        // ones CollectDeviceInfo already puts in the dictionary.
                        deviceInfo.Add("description", "Mail Outlook firmata con Testo");

                        // The attachments go to the server as one space-joined string, not as a
                        // JSON array.
                        var attachments = GetAttachmentList(mail);
                        deviceInfo.Add("attachments", attachments);

                        // Invia dati al server
                        var response = await SendDataToServer(deviceInfo);

                        // Proceeds only when a reply was parsed and its success property is true;
                        // a null reply or a false flag goes to HandleServerError, and a
                        // non-boolean success value throws into the catch below.
                        if (response != null && response.Value.ValueKind != JsonValueKind.Undefined &&
                        response.Value.TryGetProperty("success", out var successElement) && successElement.GetBoolean())
                        {
                            // Ottieni URL di verifica
                            var verificationUrl = response.Value.TryGetProperty("verification_url", out var urlElement) ?
                            urlElement.GetString() : "";

                            // A missing or empty verification_url stops here, because both the
                            // link and the QR code are built from it.
                            if (string.IsNullOrEmpty(verificationUrl))
                            {
                                MessageBox.Show(
                                    "Nessun URL di verifica ricevuto dal server.",
                                    "Errore",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                                return;
                            }

                            // Crea testo firma
                            string signatureText = GenerateSignatureText(verificationUrl, configData.Email);

                            // Aggiungi firma al messaggio
                            if (mail.BodyFormat == OlBodyFormat.olFormatHTML)
                            {
                                // The HTML block is concatenated to the end of the existing HTML;
                                // plain-text and RTF messages both take the else branch and get
                                // the tag-stripped version.
                                mail.HTMLBody += signatureText;
                            }
                            else
                            {
                                // Per testo semplice, convertiamo l'HTML in testo plain
                                mail.Body += ConvertHtmlToPlainText(signatureText);
                            }

                            MessageBox.Show(
                                "Firma testo aggiunta alla mail!",
                                "ICT Signer",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        else
                        {
                            // Reached both for a false success flag and for a null reply; in the
                            // null case SendDataToServer has already shown its own error, so the
                            // user sees a second, generic message.
                            HandleServerError(response);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches COM, file and JSON errors from any step so that nothing escapes into
                // Office from this async void handler.
                MessageBox.Show(
                    "Errore nel pulsante NORBETRA.AL:\n" + ex.Message,
                    "Errore",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        // Button 2: Firma con PDF
        public async void ICTDCALButtonCertificaPDFClick(IRibbonControl control)
        {
            // Same flow as the text button up to the server reply; here success must also carry a
            // uuid, which names both the PDF to download and the attachment file.
            try
            {
                var inspector = Globals.ThisAddIn.Application.ActiveInspector();
                if (inspector != null)
                {
                    var mail = inspector.CurrentItem as MailItem;
                    if (mail != null)
                    {
                        // Controlla se esiste già una firma PDF
                        if (HasExistingPdfSignature(mail))
                        {
                            // Detection for this button looks only at attachment file names, not
                            // at the body.
                            var result = MessageBox.Show(
                            "È già presente una firma PDF NORBETRA.AL in questa mail. " +
                            "Vuoi aggiungerne un'altra?",
                            "Firma già presente",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                            if (result == DialogResult.No)
                                return;
                        }

                        Cursor.Current = Cursors.WaitCursor;

                        var configData = new ConfigData();
                        if (configData == null || string.IsNullOrEmpty(configData.Email) || string.IsNullOrEmpty(configData.Chiave))
                        {
                            MessageBox.Show(
                                "Configurazione non trovata. Configura l'add-in prima di procedere.",
                                "Errore",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }

                        // Raccolta dati
                        var deviceInfo = CollectDeviceInfo();
                        deviceInfo.Add("description", "Mail Outlook firmata con PDF");

                        var attachments = GetAttachmentList(mail);
                        deviceInfo.Add("attachments", attachments);

                        // Invia dati al server
                        var response = await SendDataToServer(deviceInfo);

                        if (response != null && response.Value.ValueKind != JsonValueKind.Undefined &&
                        response.Value.TryGetProperty("success", out var successElement) && successElement.GetBoolean())
                        {
                            // Ottieni UUID
                            var uuid = response.Value.TryGetProperty("uuid", out var uuidElement) ?
                            uuidElement.GetString() : "";

                            // Without a uuid there is no document to download.
                            if (string.IsNullOrEmpty(uuid))
                            {
                                MessageBox.Show(
                                    "ID documento non ricevuto dal server.",
                                    "Errore",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                                return;
                            }

                            // Scarica il PDF
                            var pdfData = await DownloadPdfAsync(uuid);

                            // DownloadPdfAsync returns null after showing its own error, so a
                            // failed download also shows the message in the else branch below.
                            if (pdfData != null && pdfData.Length > 0)
                            {
                                // Salva temporaneamente il PDF
                                string tempPath = Path.Combine(Path.GetTempPath(), $"firma-digitale-{uuid}.pdf");
                                // Attachments.Add takes a file path, so the bytes go to a temp
                                // file first; olByValue embeds a copy, so deleting the temp file
                                // afterwards leaves the attachment intact, and the display name
                                // uses the prefix HasExistingPdfSignature searches for.
                                File.WriteAllBytes(tempPath, pdfData);

                                // Aggiungi allegato alla mail
                                mail.Attachments.Add(tempPath,
                                OlAttachmentType.olByValue,
                                1,
                                $"firma-digitale-{uuid}.pdf");

                                // Pulisci file temporaneo
                                try { File.Delete(tempPath); } catch { }

                                MessageBox.Show(
                                    "PDF firmato allegato alla mail!",
                                    "ICT Signer",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                            }
                            else
                            {
                                MessageBox.Show(
                                    "Errore nel download del PDF.",
                                    "Errore",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            HandleServerError(response);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    "Errore nel pulsante NORBETRA.AL PDF:\n" + ex.Message,
                    "Errore",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        // Button 3: Configurazione
        public void OnICTDCALButtonConfigClick(IRibbonControl control)
        {
            // Blocks until the configuration dialog closes; each signing click builds a new
            // ConfigData, so email and key are reread from settings on every click, whereas
            // serverUrl keeps the value read at construction.
            try
            {
                using (var configForm = new ConfigForm())
                {
                    configForm.ShowDialog();
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Errore apertura configurazione:\n{ex.Message}");
            }
        }

        public bool GetRibbonVisibility(IRibbonControl control)
        {
            try
            {
                // Shows the controls only while the active inspector holds a mail item; any COM
                // error hides them instead of throwing into Office.
                var inspector = Globals.ThisAddIn.Application.ActiveInspector();
                return inspector != null && inspector.CurrentItem is MailItem;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        // Verifica se la mail contiene già una firma
        private bool HasExistingSignature(MailItem mail)
        {
            try
            {
                // Case-sensitive substring checks on the HTML or plain body; the footer line
                // written by GenerateSignatureText matches the first marker in both formats, and a
                // null body throws into the catch and counts as unsigned.
                string body = mail.BodyFormat == OlBodyFormat.olFormatHTML ? mail.HTMLBody : mail.Body;

                // Controlla indicatori di firma già presente
                return body.Contains("Sign-AUTH NORBETRA.AL") ||
                body.Contains("firma-digitale-") ||
                body.Contains("verification_url") ||
                body.Contains("QR-Code:");
            }
            catch
            {
                return false;
            }
        }

        // Verifica se la mail contiene già una firma PDF
        private bool HasExistingPdfSignature(MailItem mail)
        {
            try
            {
                // Controlla se ci sono allegati PDF con pattern firma-digitale-
                foreach (Attachment attachment in mail.Attachments)
                {
                    if (attachment.FileName.StartsWith("firma-digitale-") &&
                        attachment.FileName.EndsWith(".pdf"))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one string of all attachments, e.g. two files give "a.txt (1.5 KB); b.pdf (2
        /// MB);" with the items joined by a space.
        /// </summary>
        private string GetAttachmentList(MailItem mail)
        {
            var list = new List<string>();

            try
            {
                if (mail.Attachments.Count > 0)
                {
                    // Outlook collections are 1-based, so the loop runs from 1 through Count
                    // inclusive.
                    for (int i = 1; i <= mail.Attachments.Count; i++)
                    {
                        var attachment = mail.Attachments[i];
                        var item = new MailAttachItem(attachment.FileName, attachment.Size).FullString();
                        list.Add(item);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // After a read error the items gathered so far are still returned, so the payload
                // may list only some of the attachments.
                MessageBox.Show(
                    $"Errore lettura allegati:\n{ex.Message}");
            }

            return string.Join(" ", list);
        }

        private void HandleServerError(JsonElement? responseData)
        {
            // Uses the reply's error property when present; a null reply, as after a connection
            // failure, or one without that property keeps this generic text.
            string errorMessage = "Errore sconosciuto dal server";

            if (responseData.HasValue && responseData.Value.TryGetProperty("error", out var errorElement))
            {
                errorMessage = errorElement.GetString();
            }

            MessageBox.Show(
                $"Errore: {errorMessage}",
                "ICT Signer",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        private string GenerateSignatureText(string verificationUrl, string email)
        {
            // The QR image is embedded inline as a base64 data URI, and the URL and email are
            // HTML-encoded because they are placed inside markup; if QR generation failed, the
            // floating div is omitted and only the link remains.
            string qrImage = GenerateQrCodeBase64Image(verificationUrl);
            string encodedUrl = System.Net.WebUtility.HtmlEncode(verificationUrl);
            string encodedEmail = System.Net.WebUtility.HtmlEncode(email);
            // The image is shown at 32 by 32 pixels whatever size it was rendered at.
            string qrHtml = !string.IsNullOrEmpty(qrImage) ?
            "<div style='float: right; margin-left: 15px; margin-bottom: 10px;'>\r\n" +
            $"    <img src='data:image/png;base64,{qrImage}' alt='QR Code Verification' style='width: 32px; height: 32px;'/>\r\n" +
            "</div>" : "";

            // The timestamp, machine name and Windows account are read again here at signing time,
            // so they can differ slightly from the values sent to the server; the clear:both div
            // keeps the floated QR from overlapping the lines after it.
            return "\r\n" +
            "<br><br>\r\n" +
            "<hr>\r\n" +
            "<div style='font-family: Arial, sans-serif; font-size: 11px; color: #333;'>\r\n" +
            $"    {qrHtml}\r\n" +
            "    <strong>FIRMA DIGITALE GENERATA DA SIGN-AUTH NORBETRA.AL</strong><br>\r\n" +
            $"    Data generazione: {DateTime.Now:dd/MM/yyyy HH:mm:ss}<br>\r\n" +
            $"    Computer: {Environment.MachineName}<br>\r\n" +
            $"    Utente: {Environment.UserDomainName}\\{Environment.UserName}<br>\r\n" +
            $"    Email: {encodedEmail}<br>\r\n" +
            "    <br>\r\n" +
            "    <strong>VERIFICA L'AUTENTICITÀ DI QUESTA FIRMA:</strong><br>\r\n" +
            "    • Scansiona il QR code con il tuo smartphone<br>\r\n" +
            $"    • Oppure visita: <a href='{encodedUrl}'>{encodedUrl}</a><br>\r\n" +
            "    <br>\r\n" +
            "    <div style='clear: both;'></div>\r\n" +
            $"    <em>Generato da Sign-AUTH NORBETRA.AL - {DateTime.Now:yyyy}</em>\r\n" +
            "</div>\r\n";
        }

        private string GenerateQrCodeBase64Image(string url)
        {
            try
            {
                // Encodes the URL at error-correction level Q, renders it with 5 pixels per module
                // and returns the bytes as base64; any failure yields an empty string, which
                // GenerateSignatureText treats as no QR code.
                using (var qrGenerator = new QRCodeGenerator())
                {
                    using (var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
                    {
                        using (var qrCode = new BitmapByteQRCode(qrCodeData))
                        {
                            byte[] qrBytes = qrCode.GetGraphic(5);
                            return Convert.ToBase64String(qrBytes);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
        }

        private string ConvertHtmlToPlainText(string html)
        {
            // Rimuove tag HTML e mantiene il testo
            string plainText = System.Net.WebUtility.HtmlDecode(html);
            // Strips every <...> tag, so the link keeps its visible URL text but loses the href,
            // and the QR image disappears entirely.
            plainText = System.Text.RegularExpressions.Regex.Replace(plainText, "<[^>]*>", "");
            // Collapses a run of blank lines into one empty line; \r counts as whitespace, so
            // "\n\r\n" and "\n   \n" both become "\n\n".
            plainText = System.Text.RegularExpressions.Regex.Replace(plainText, @"\n\s*\n", "\n\n");
            // Trim drops the leading line breaks, so the signature text follows the existing body
            // directly.
            return plainText.Trim();
        }

        private static string GetResourceText(string resourceName)
        {
            // Matches the manifest resource name case-insensitively and returns its full text;
            // with no match it returns null, which GetCustomUI passes on to Office.
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        private Dictionary<string, object> CollectDeviceInfo()
        {
            string version;
            // Uses the deployment version when installed as a network-deployed ClickOnce package,
            // otherwise the assembly version, and falls back to the settings value only if the
            // result is empty.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                version = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            else
                version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (string.IsNullOrEmpty(version))
                version = Settings.Default.Version;
            // Every value here is a string; the timestamp is local time in yyyy-MM-dd HH:mm:ss
            // format with no time zone.
            var info = new Dictionary<string, object>
            {
                { "computerName", Environment.MachineName },
                { "userName", Environment.UserName },
                { "domain", Environment.UserDomainName },
                { "osVersion", Environment.OSVersion.ToString() },
                { "timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "localIP", GetLocalIP() },
                { "macAddress", GetMACAddress() },
                { "software", "Outlook AddIn Sign-AUTH NORBETRA.AL v" + version }
            };
            // Reads the settings again, separately from the caller's ConfigData, and adds email
            // and key under fixed keys, so the key is part of every request payload.
            var config = new ConfigData();
            if (config != null)
            {
                info.Add("email", config.Email);
                info.Add("chiave", config.Chiave);
            }
            return info;
        }

        private async Task<JsonElement?> SendDataToServer(Dictionary<string, object> data)
        {
            // The dictionary becomes a flat JSON object with one property per key; a non-success
            // status, a timeout or a reply that is not JSON shows a connection error and returns
            // null.
            try
            {
                var jsonContent = new StringContent(
                JsonSerializer.Serialize(data),
                Encoding.UTF8,
                "application/json");

                var response = await httpClient.PostAsync(serverUrl, jsonContent);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<JsonElement>(content);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Errore di connessione: {ex.Message}",
                    "Errore",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return null;
            }
        }

        private async Task<byte[]> DownloadPdfAsync(string documentId)
        {
            try
            {
                // Appends the query to serverUrl, e.g. uuid abc gives
                // "<serverUrl>?document=abc&pdf", where pdf is a flag parameter with no value.
                string pdfUrl = $"{serverUrl}?document={documentId}&pdf";
                var response = await httpClient.GetAsync(pdfUrl);
                response.EnsureSuccessStatusCode();

                // Returns the whole response body as bytes; any failure shows its own message and
                // returns null.
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Errore download PDF: {ex.Message}",
                    "Errore",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return null;
            }
        }

        private string GetMACAddress()
        {
            try
            {
                // Returns the first interface, in the order the system lists them, that is up and
                // whose description does not contain "Virtual" (case-sensitive); the address
                // prints as hex digits with no separators, e.g. 001122AABBCC.
                foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    !networkInterface.Description.Contains("Virtual"))
                    {
                        return networkInterface.GetPhysicalAddress().ToString();
                    }
                }
                return "N/A";
            }
            catch
            {
                return "N/A";
            }
        }

        private string GetLocalIP()
        {
            try
            {
                // Resolves the machine's own host name and takes the first IPv4 address in the
                // result; with only IPv6 addresses or a failed lookup the result is "N/A".
                foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
                return "N/A";
            }
            catch
            {
                return "N/A";
            }
        }
    }
}

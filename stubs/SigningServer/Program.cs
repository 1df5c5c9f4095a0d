// Stand-in for the signing server at the add-in's ServerUrl: a small HttpListener program that speaks
// the add-in's protocol. Accounts are kept in a JSON file; the mail that carries a new user's secret
// key is a line printed on this console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SigningServer
{
    public static class Program
    {
        private static string prefix;
        private static string accountsPath;
        private static Dictionary<string, string> accounts; // email -> chiave segreta
        private static readonly Dictionary<string, Dictionary<string, string>> documents = new Dictionary<string, Dictionary<string, string>>();

        // Arguments: the prefix to listen on, then the accounts file.
        public static void Main(string[] args)
        {
            prefix = args.Length > 0 ? args[0] : "http://localhost:8765/";
            accountsPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");
            accounts = File.Exists(accountsPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(accountsPath))
                : new Dictionary<string, string>();

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Server di firma in ascolto su " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    SendJson(context, 500, new { success = false, error = ex.Message, message = ex.Message });
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string action = request.QueryString["action"];
            string document = request.QueryString["document"];

            if (request.HttpMethod == "GET" && document != null)
            {
                if (!documents.TryGetValue(document, out var record))
                {
                    Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Documento non trovato"));
                }
                else if (request.Url.Query.TrimStart('?').Split('&').Contains("pdf"))
                {
                    Send(context, 200, "application/pdf", MakePdf(document, record));
                }
                else
                {
                    SendJson(context, 200, record);
                }
                return;
            }
            if (request.HttpMethod != "POST" || (action != null && action != "register" && action != "verify"))
            {
                SendJson(context, 400, new { success = false, error = "Richiesta non valida", message = "Richiesta non valida" });
                return;
            }

            Dictionary<string, string> data;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(reader.ReadToEnd())
                    .ToDictionary(p => p.Key, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString().Trim() : p.Value.GetRawText());
            }
            string email = Field(data, "email");

            if (action == "register")
            {
                if (email == "" || Field(data, "first_name") == "" || Field(data, "last_name") == "")
                {
                    SendJson(context, 200, new { success = false, message = "Inserire tutti i campi" });
                }
                else if (accounts.ContainsKey(email))
                {
                    SendJson(context, 200, new { success = false, message = "Email già registrata" });
                }
                else
                {
                    var bytes = new byte[16];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                    accounts[email] = BitConverter.ToString(bytes).Replace("-", "");
                    File.WriteAllText(accountsPath, JsonSerializer.Serialize(accounts));
                    Console.WriteLine($"Mail a {email}: la tua chiave segreta è {accounts[email]}");
                    SendJson(context, 200, new { success = true, message = $"Registrazione completata. La chiave segreta è stata inviata a {email}." });
                }
            }
            else if (action == "verify")
            {
                bool valid = IsAccount(email, Field(data, "secret_key"));
                SendJson(context, 200, new { success = valid, message = valid ? "Credenziali verificate" : "Credenziali non valide" });
            }
            else if (!IsAccount(email, Field(data, "chiave")))
            {
                SendJson(context, 200, new { success = false, error = "Email o chiave non valide" });
            }
            else
            {
                string uuid = Guid.NewGuid().ToString();
                data.Remove("chiave");
                data["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                documents[uuid] = data;
                SendJson(context, 200, new { success = true, uuid = uuid, verification_url = prefix + "?document=" + uuid });
            }
        }

        private static bool IsAccount(string email, string key)
        {
            return accounts.TryGetValue(email, out var saved) && key != "" && saved == key;
        }

        private static string Field(Dictionary<string, string> data, string name)
        {
            return data.TryGetValue(name, out var value) ? value : "";
        }

        // The standard-14 fonts take no accented letters: they lose their accents, other letters go.
        private static string Plain(string text)
        {
            return new string(text.Normalize(NormalizationForm.FormD).Where(c => c >= ' ' && c < 127).ToArray());
        }

        private static byte[] MakePdf(string uuid, Dictionary<string, string> record)
        {
            var lines = new List<string>
            {
                "Firma digitale",
                "ID documento: " + uuid,
                "Data: " + Field(record, "date"),
                "Email: " + Field(record, "email"),
                "Computer: " + Field(record, "computerName"),
                "Utente: " + Field(record, "domain") + "\\" + Field(record, "userName"),
                "Descrizione: " + Field(record, "description"),
                "Allegati:"
            };
            lines.AddRange(Field(record, "attachments").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => "  " + a.Trim()));

            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            double y = 780;
            foreach (var line in lines)
            {
                page.AddText(Plain(line), 12, new PdfPoint(50, y), font);
                y -= 20;
            }
            return builder.Build();
        }

        private static void SendJson(HttpListenerContext context, int status, object body)
        {
            Send(context, status, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)));
        }

        private static void Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}

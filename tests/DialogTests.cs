using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn2;
using OutlookAddIn2.Properties;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the collection's one ServerFixture, so every test here talks to the same server
    /// process and its accounts.
    /// </summary>
    [Collection("server")]
    public class DialogTests
    {
        private readonly ServerFixture server;
        private readonly Ribbon1 ribbon;

        public DialogTests(ServerFixture server)
        {
            this.server = server;
            // Stored credentials are cleared so each test opens the dialog unconfigured, with
            // empty fields and status.
            Settings.Default.Email = "";
            Settings.Default.SecretKey = "";
            var outlook = new Microsoft.Office.Interop.Outlook.Application { Inspector = new Inspector { CurrentItem = new MailItem() } };
            ribbon = (Ribbon1)new ThisAddIn(outlook).RequestRibbon();
        }

        // A step for the dialog of type T once its status label shows the given text and, where given,
        // the condition holds.
        private static Func<Form, Action> On<T>(string status, Action<T> act, Func<T, bool> when = null) where T : Form
        {
            return form =>
            {
                var dialog = form as T;
                // No step while the open form is of another type, shows another status or fails
                // the condition.
                if (dialog == null || Ui.Get<Label>(dialog, "labelStatus").Text != status || (when != null && !when(dialog)))
                    return null;
                return () => act(dialog);
            };
        }

        private static void Type(Form form, string field, string text)
        {
            Ui.Get<TextBox>(form, field).Text = text;
        }

        private static void OpenRegistration(ConfigForm form)
        {
            // The handler is private and gets a null sender and null arguments, so it must use
            // neither.
            var link = typeof(ConfigForm).GetMethod("LinkLabelRegister_LinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            link.Invoke(form, new object[] { null, null });
        }

        private static void Register(RegisterForm form, string email, string firstName, string lastName)
        {
            Type(form, "textBoxEmail", email);
            Type(form, "textBoxFirstName", firstName);
            Type(form, "textBoxLastName", lastName);
            Ui.Get<Button>(form, "buttonRegister").PerformClick();
        }

        private static void Save(ConfigForm form, string email, string key)
        {
            Type(form, "textBoxEmail", email);
            Type(form, "textBoxSecretKey", key);
            Ui.Get<Button>(form, "buttonSave").PerformClick();
        }

        // The server's stand-in for the mail: a line that ends with the new key.
        private string MailedKey(string email)
        {
            // The key is the last space-separated word of the newest matching line, so it can hold
            // no space; with no such line this throws.
            return server.Printed(email).Split(' ').Last();
        }

        [Fact]
        public void NewUserRegistersThenSavesTheMailedKey()
        {
            // A fresh address each run, so the server never knows it already.
            string email = "nuovo." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";

            var shown = Ui.Run(() => ribbon.OnICTDCALButtonConfigClick(null), DialogResult.OK,
                On<ConfigForm>("", OpenRegistration),
                On<RegisterForm>("", f => Register(f, email, "Anna", "Bianchi")),
                On<ConfigForm>("", f => Save(f, email, MailedKey(email)), f => Ui.Get<TextBox>(f, "textBoxEmail").Text == email));

            Assert.Equal($"NORBETRA.AL: Registrazione completata. La chiave segreta è stata inviata a {email}.", shown[0]);
            Assert.Equal("NORBETRA.AL: Configurazione salvata e verificata con successo.", shown[1]);
            Assert.Equal(email, Settings.Default.Email);
            Assert.Equal(MailedKey(email), Settings.Default.SecretKey);
            // Reload reads the stored values back, showing they were saved; it also drops the
            // ServerUrl set by the fixture, so that is set again.
            Settings.Default.Reload();
            Assert.Equal(email, Settings.Default.Email);
            Settings.Default["ServerUrl"] = ServerFixture.Url;

            // Reopened, the dialog shows the saved pair.
            Ui.Run(() => ribbon.OnICTDCALButtonConfigClick(null), DialogResult.OK,
                On<ConfigForm>("", f => f.Close(), f => Ui.Get<TextBox>(f, "textBoxSecretKey").Text == Settings.Default.SecretKey && Ui.Get<TextBox>(f, "textBoxEmail").Text == email));
        }

        [Fact]
        public void ConfigurationRefusesEmptyFieldsAndPairsTheServerRefuses()
        {
            // A whitespace-only email counts as empty, and a pair the server refuses is not saved
            // either.
            Ui.Run(() => ribbon.OnICTDCALButtonConfigClick(null), DialogResult.OK,
                On<ConfigForm>("", f => Save(f, "  ", ServerFixture.Key)),
                On<ConfigForm>("Inserire email e secret key", f => Save(f, ServerFixture.Email, "sbagliata")),
                On<ConfigForm>("Credenziali non valide", f => f.Close()));

            Assert.Equal("", Settings.Default.Email);
            Assert.Equal("", Settings.Default.SecretKey);
        }

        [Fact]
        public void RegistrationRefusesMissingFieldsMalformedEmailAndKnownEmail()
        {
            // One open form means the register dialog is gone and no refused email reached the
            // config dialog.
            Ui.Run(() => ribbon.OnICTDCALButtonConfigClick(null), DialogResult.OK,
                On<ConfigForm>("", OpenRegistration),
                On<RegisterForm>("", f => Register(f, "luca@example.com", "Luca", " ")),
                On<RegisterForm>("Inserire tutti i campi", f => Register(f, "luca.example.com", "Luca", "Verdi")),
                On<RegisterForm>("Email non valida", f => Register(f, ServerFixture.Email, "Mario", "Rossi")),
                On<RegisterForm>("Email già registrata", f => f.Close()),
                On<ConfigForm>("", f => f.Close(), f => System.Windows.Forms.Application.OpenForms.Count == 1 && Ui.Get<TextBox>(f, "textBoxEmail").Text == ""));
        }
    }
}

using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OutlookAddIn2
{
    /// <summary>
    /// Dialog that edits the saved email and secret key. The settings are written only after the
    /// server accepts the pair.
    /// </summary>
    public class ConfigForm : Form
    {
        private TextBox textBoxEmail;
        private TextBox textBoxSecretKey;
        private Button buttonSave;
        private Label labelEmail;
        private Label labelSecretKey;
        private Label labelStatus;
        private LinkLabel linkLabelRegister;

        public ConfigForm()
        {
            InitializeComponent();

            // Carica le impostazioni esistenti
            textBoxEmail.Text = Properties.Settings.Default.Email;
            // Fields start from the last saved values, so reopening the dialog shows the current
            // configuration.
            textBoxSecretKey.Text = Properties.Settings.Default.SecretKey;
        }

        private void InitializeComponent()
        {
            this.labelEmail = new Label();
            this.textBoxEmail = new TextBox();
            this.labelSecretKey = new Label();
            this.textBoxSecretKey = new TextBox();
            this.buttonSave = new Button();
            this.labelStatus = new Label();
            this.linkLabelRegister = new LinkLabel();
            this.SuspendLayout();

            // labelEmail
            this.labelEmail.Location = new System.Drawing.Point(20, 5);
            this.labelEmail.Size = new System.Drawing.Size(100, 15);
            this.labelEmail.Text = "Email:";

            // textBoxEmail
            this.textBoxEmail.Location = new System.Drawing.Point(20, 20);
            this.textBoxEmail.Size = new System.Drawing.Size(250, 23);
            this.textBoxEmail.Text = "";

            // labelSecretKey
            this.labelSecretKey.Location = new System.Drawing.Point(20, 45);
            this.labelSecretKey.Size = new System.Drawing.Size(100, 15);
            this.labelSecretKey.Text = "Secret Key:";

            // textBoxSecretKey
            this.textBoxSecretKey.Location = new System.Drawing.Point(20, 60);
            this.textBoxSecretKey.Size = new System.Drawing.Size(250, 23);
            this.textBoxSecretKey.PasswordChar = '*';
            this.textBoxSecretKey.Text = "";

            // Pulsante
            this.buttonSave.Location = new System.Drawing.Point(130, 85);
            this.buttonSave.Size = new System.Drawing.Size(100, 30);
            this.buttonSave.Text = "Salva";
            this.buttonSave.Click += new EventHandler(this.ButtonSave_Click);

            // labelStatus
            this.labelStatus.Location = new System.Drawing.Point(20, 120);
            this.labelStatus.Size = new System.Drawing.Size(250, 20);
            this.labelStatus.Text = "";

            // linkLabelRegister
            this.linkLabelRegister.Location = new System.Drawing.Point(20, 145);
            this.linkLabelRegister.Size = new System.Drawing.Size(250, 15);
            this.linkLabelRegister.Text = "Non hai un account? Registrati";
            this.linkLabelRegister.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.linkLabelRegister.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LinkLabelRegister_LinkClicked);

            // ConfigForm
            this.ClientSize = new System.Drawing.Size(300, 170);
            this.Controls.Add(this.labelEmail);
            this.Controls.Add(this.textBoxEmail);
            this.Controls.Add(this.labelSecretKey);
            this.Controls.Add(this.textBoxSecretKey);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.linkLabelRegister);
            this.Text = "Configurazione NORBETRA.AL";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// The trimmed values saved below are the same ones VerifyCredentialsAsync sent to the
        /// server. On failure nothing is written and the dialog stays open.
        /// </summary>
        private async void ButtonSave_Click(object sender, EventArgs e)
        {
            // Verifica le credenziali col server
            if (await VerifyCredentialsAsync())
            {
                // Salva le impostazioni
                Properties.Settings.Default.Email = textBoxEmail.Text.Trim();
                Properties.Settings.Default.SecretKey = textBoxSecretKey.Text.Trim();
                Properties.Settings.Default.Save();

                MessageBox.Show("Configurazione salvata e verificata con successo.", "NORBETRA.AL",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                this.Close();
            }
            else
            {
                MessageBox.Show("Impossibile salvare. Le credenziali non sono valide.", "NORBETRA.AL",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void LinkLabelRegister_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            using (var registerForm = new RegisterForm())
            {
                // Only the email is filled in after registration. The key is sent to the user by
                // email and must be typed in by hand.
                if (registerForm.ShowDialog() == DialogResult.OK)
                {
                    // Precompila i campi con i dati di registrazione
                    textBoxEmail.Text = registerForm.RegisteredEmail;
                }
            }
        }

        private async Task<bool> VerifyCredentialsAsync()
        {
            string email = textBoxEmail.Text.Trim();
            string secretKey = textBoxSecretKey.Text.Trim();

            // Text is trimmed first, so whitespace-only input counts as empty. This path returns
            // before the button is disabled and makes no request.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(secretKey))
            {
                labelStatus.Text = "Inserire email e secret key";
                return false;
            }

            labelStatus.Text = "Verifica in corso...";
            // Blocks a second click while the request is pending. The finally block re-enables the
            // button on every later path.
            buttonSave.Enabled = false;

            try
            {
                using (var client = new HttpClient())
                {
                    var content = new StringContent(
                        JsonSerializer.Serialize(new { email = email, secret_key = secretKey }),
                        System.Text.Encoding.UTF8,
                        "application/json"
                    );

                    string url = Properties.Settings.Default.ServerUrl + "?action=verify";
                    var response = await client.PostAsync(url, content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var result = JsonSerializer.Deserialize<VerificationResponse>(responseContent);
                        // A JSON body of "null" deserializes to null and counts as invalid.
                        if (result != null && result.success)
                        {
                            labelStatus.Text = "Credenziali verificate con successo!";
                            return true;
                        }
                        else
                        {
                            labelStatus.Text = "Credenziali non valide";
                            return false;
                        }
                    }
                    else
                    {
                        labelStatus.Text = $"Errore server: {response.StatusCode}";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and bodies that aren't valid JSON both end here and count as
                // invalid credentials.
                labelStatus.Text = $"Errore di connessione: {ex.Message}";
                return false;
            }
            finally
            {
                buttonSave.Enabled = true;
            }
        }

        // Classe per la risposta del server
        private class VerificationResponse
        {
            /// <summary>
            /// Lowercase names match the JSON keys, since System.Text.Json matches property names
            /// case-sensitively by default.
            /// </summary>
            public bool success { get; set; }
            public string message { get; set; }
        }

    }
}

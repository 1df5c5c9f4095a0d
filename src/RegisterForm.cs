using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace OutlookAddIn2
{
    /// <summary>
    /// Dialog that asks the server to create an account. It returns DialogResult.OK only after the
    /// server reports success.
    /// </summary>
    public class RegisterForm : Form
    {
        private TextBox textBoxEmail;
        private TextBox textBoxFirstName;
        private TextBox textBoxLastName;
        private Button buttonRegister;
        private Label labelEmail;
        private Label labelFirstName;
        private Label labelLastName;
        private Label labelStatus;

        /// <summary>
        /// Set only on successful registration and stays null otherwise. The caller reads it only
        /// when the result is OK.
        /// </summary>
        public string RegisteredEmail { get; private set; }

        public RegisterForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.labelEmail = new Label();
            this.textBoxEmail = new TextBox();
            this.labelFirstName = new Label();
            this.textBoxFirstName = new TextBox();
            this.labelLastName = new Label();
            this.textBoxLastName = new TextBox();
            this.buttonRegister = new Button();
            this.labelStatus = new Label();
            this.SuspendLayout();

            // labelEmail
            this.labelEmail.Location = new System.Drawing.Point(20, 5);
            this.labelEmail.Size = new System.Drawing.Size(100, 15);
            this.labelEmail.Text = "Email:";

            // textBoxEmail
            this.textBoxEmail.Location = new System.Drawing.Point(20, 20);
            this.textBoxEmail.Size = new System.Drawing.Size(250, 23);

            // labelFirstName
            this.labelFirstName.Location = new System.Drawing.Point(20, 45);
            this.labelFirstName.Size = new System.Drawing.Size(100, 15);
            this.labelFirstName.Text = "Nome:";

            // textBoxFirstName
            this.textBoxFirstName.Location = new System.Drawing.Point(20, 60);
            this.textBoxFirstName.Size = new System.Drawing.Size(250, 23);

            // labelLastName
            this.labelLastName.Location = new System.Drawing.Point(20, 85);
            this.labelLastName.Size = new System.Drawing.Size(100, 15);
            this.labelLastName.Text = "Cognome:";

            // textBoxLastName
            this.textBoxLastName.Location = new System.Drawing.Point(20, 100);
            this.textBoxLastName.Size = new System.Drawing.Size(250, 23);

            // buttonRegister
            this.buttonRegister.Location = new System.Drawing.Point(170, 130);
            this.buttonRegister.Size = new System.Drawing.Size(100, 30);
            this.buttonRegister.Text = "Registrati";
            this.buttonRegister.Click += new EventHandler(this.ButtonRegister_Click);

            // labelStatus
            this.labelStatus.Location = new System.Drawing.Point(20, 165);
            this.labelStatus.Size = new System.Drawing.Size(250, 20);
            this.labelStatus.Text = "";

            // RegisterForm
            this.ClientSize = new System.Drawing.Size(300, 200);
            this.Controls.Add(this.labelEmail);
            this.Controls.Add(this.textBoxEmail);
            this.Controls.Add(this.labelFirstName);
            this.Controls.Add(this.textBoxFirstName);
            this.Controls.Add(this.labelLastName);
            this.Controls.Add(this.textBoxLastName);
            this.Controls.Add(this.buttonRegister);
            this.Controls.Add(this.labelStatus);
            this.Text = "Registrazione NORBETRA.AL";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private async void ButtonRegister_Click(object sender, EventArgs e)
        {
            string email = textBoxEmail.Text.Trim();
            string firstName = textBoxFirstName.Text.Trim();
            string lastName = textBoxLastName.Text.Trim();

            // Values are trimmed first, so a field holding only spaces is rejected here.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName))
            {
                labelStatus.Text = "Inserire tutti i campi";
                return;
            }

            if (!IsValidEmail(email))
            {
                labelStatus.Text = "Email non valida";
                return;
            }

            labelStatus.Text = "Registrazione in corso...";
            buttonRegister.Enabled = false;

            try
            {
                using (var client = new HttpClient())
                {
                    var content = new StringContent(
                        JsonSerializer.Serialize(new
                        {
                            email = email,
                            first_name = firstName,
                            last_name = lastName
                        }),
                        System.Text.Encoding.UTF8,
                        "application/json"
                    );

                    string url = Properties.Settings.Default.ServerUrl + "?action=register";
                    var response = await client.PostAsync(url, content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var result = JsonSerializer.Deserialize<RegistrationResponse>(responseContent);
                        if (result != null && result.success)
                        {
                            labelStatus.Text = "Registrazione completata!";
                            // Stored before the dialog closes so the caller can read it after
                            // ShowDialog returns.
                            this.RegisteredEmail = email;
                            MessageBox.Show(result.message ?? "Registrazione completata con successo. Controlla la tua email per la chiave segreta.", "NORBETRA.AL",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                            this.DialogResult = DialogResult.OK;
                            this.Close();
                        }
                        else
                        {
                            // The server's own message is shown when it sends one, with a generic
                            // text as fallback.
                            labelStatus.Text = result?.message ?? "Errore durante la registrazione";
                        }
                    }
                    else
                    {
                        labelStatus.Text = $"Errore server: {response.StatusCode}";
                    }
                }
            }
            catch (Exception ex)
            {
                labelStatus.Text = $"Errore di connessione: {ex.Message}";
            }
            finally
            {
                buttonRegister.Enabled = true;
            }
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private class RegistrationResponse
        {
            /// <summary>
            /// Lowercase names match the JSON keys the server returns.
            /// </summary>
            public bool success { get; set; }
            public string message { get; set; }
        }

    }
}

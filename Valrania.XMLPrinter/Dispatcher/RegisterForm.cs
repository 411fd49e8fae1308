/*
 * Shows a modal dialog that either accepts an existing license key or registers the user online to
 * get one. The designer layout is built first, then translated texts from Dict replace its
 * defaults, and the country list is filled on Load from a newline-separated resource. On OK, a
 * non-empty license box skips every other field. Otherwise name, e-mail and country are checked,
 * the fields are posted as a form to a registration service, and the body of the reply becomes
 * Util.Key. Any failure is shown in a message box and leaves the dialog open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using System.Net;
using System.IO;
using Valrania.XMLPrinter.Utils;

namespace Valrania.XMLPrinter.Dispatcher
{
    internal class RegisterForm : Form
    {
        private IContainer components = null;
        private Label label1;
        private Label label2;
        private TextBox textBoxName;
        private TextBox textBoxCompany;
        private Label label3;
        private Label label4;
        private TextBox textBoxEmail;
        private Label label5;
        private ComboBox comboBoxCountry;
        private Label label6;
        private TextBox textBoxLicenseKey;
        private GroupBox groupBox1;
        private Button buttonOk;
        private Button buttonCancel;

        /// <summary>
        /// The icon and translated texts are applied after InitializeComponent, so they replace the
        /// designer's English defaults.
        /// </summary>
        internal RegisterForm()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.xmlprn;
            SetLanguage();
        }

        /// <summary>
        /// The ' *' suffix marks name, e-mail and country, the three fields buttonOk_Click rejects
        /// when invalid on the registration path; company and the key label carry none.
        /// </summary>
        private void SetLanguage()
        {
            this.Text = Dict.Singleton["register_title"];
            label1.Text = Dict.Singleton["register_intro"];
            label2.Text = Dict.Singleton["register_name"] + " *";
            label3.Text = Dict.Singleton["register_company"];
            label4.Text = Dict.Singleton["register_email"] + " *";
            label5.Text = Dict.Singleton["register_country"] + " *";
            label6.Text = Dict.Singleton["register_licensekey"];
            buttonOk.Text = Dict.Singleton["ok"];
            buttonCancel.Text = Dict.Singleton["cancel"];
        }

        private void RegisterForm_Load(object sender, EventArgs e)
        {
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF text, which Trim removes;
            // blank lines become empty items, which the country check in buttonOk_Click refuses.
            string[] countries = Properties.Resources.Countries.Split('\n');
            foreach (string country in countries)
            {
                this.comboBoxCountry.Items.Add(country.Trim());
            }
        }

        /// <summary>
        /// Failures are thrown as exceptions carrying a translated message and caught at the end,
        /// so DialogResult is set, and the modal dialog closed, only when every step succeeded.
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            try
            {
                // A non-empty key box takes precedence: name, e-mail and country are then ignored
                // and nothing is sent over the network.
                if (this.textBoxLicenseKey.Text != string.Empty)
                {
                    Util.Key = this.textBoxLicenseKey.Text;
                    // Util.Key is read back right after assignment; an empty value here is treated
                    // as a rejected key, and the box is cleared before the error is shown.
                    if (Util.Key == string.Empty)
                    {
                        this.textBoxLicenseKey.Text = "";
                        throw new Exception(Dict.Singleton["register_licensenotvalid"]);
                    }
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    // Group 2 is the last run of word characters and group 1 everything before it,
                    // so 'Ann Lee' gives first name 'Ann' (after Trim) and last name 'Lee', a
                    // single word 'Ann' gives an empty first name, and a name ending in a space or
                    // punctuation fails.
                    Regex reFirstLast = new Regex(@"^(.*\b)?(\w+)$");
                    Match m = reFirstLast.Match(this.textBoxName.Text);

                    if (!m.Success)
                    {
                        this.textBoxName.Focus();
                        throw new Exception(Dict.Singleton["register_namenotvalid"]);
                    }

                    Regex reEmail = new Regex(@"^.+@.+\..+$");
                    if (!reEmail.IsMatch(this.textBoxEmail.Text))
                    {
                        this.textBoxEmail.Focus();
                        throw new Exception(Dict.Singleton["register_emailnotvalid"]);
                    }

                    // SelectedIndex is -1 when nothing is picked; the empty-string test rejects
                    // blank entries made from empty resource lines.
                    if (this.comboBoxCountry.SelectedIndex == -1 || (string)this.comboBoxCountry.Items[this.comboBoxCountry.SelectedIndex] == "")
                    {
                        this.comboBoxCountry.Focus();
                        throw new Exception(Dict.Singleton["register_countrynotselected"]);
                    }

                    // Register either sets Util.Key from the server reply or throws, so
                    // DialogResult.OK below is reached only after a successful call.
                    this.Register(this.textBoxName.Text, m.Groups[1].Value.Trim(), m.Groups[2].Value, this.textBoxCompany.Text,
                                  this.textBoxEmail.Text, (string)this.comboBoxCountry.Items[this.comboBoxCountry.SelectedIndex]);

                    this.DialogResult = DialogResult.OK;
                }
            }
            catch (Exception excep)
            {
                MessageBox.Show(excep.Message, Dict.Singleton["xml_printer"]);
            }

        }
        
        /// <summary>
        /// Sends the fields as a URL-encoded form POST and stores the body of a 200 reply in
        /// Util.Key; every failure leaves as an exception with a translated message for
        /// buttonOk_Click to show.
        /// </summary>
        private void Register(string fullname, string firstname, string lastname, string company, string email, string country)
        {
            string data = "fullname=" + System.Web.HttpUtility.UrlEncode(fullname) +
                      "&firstname=" + System.Web.HttpUtility.UrlEncode(firstname) +
                      "&lastname=" + System.Web.HttpUtility.UrlEncode(lastname) +
                      "&company=" + System.Web.HttpUtility.UrlEncode(company) +
                      "&email=" + System.Web.HttpUtility.UrlEncode(email) +
                      "&country=" + System.Web.HttpUtility.UrlEncode(country);

            // UrlEncode output is ASCII, so this encoding keeps every character as one byte, and
            // the array length is the ContentLength set below.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(data);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://registration.example/registration");
            request.Method = "POST";
            request.ContentLength = bytes.Length;
            request.ContentType = "application/x-www-form-urlencoded";
            request.KeepAlive = false;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            // Timeout is in milliseconds: 30000 is 30 seconds.
            request.Timeout = 30000;

            Settings settings = DB.Singleton.GetSettings();
            // Proxy credentials from the stored settings are attached only when a proxy user is
            // configured and the request has a proxy.
            if (settings.ProxyUser != string.Empty && request.Proxy != null)
            {
                request.Proxy.Credentials = new NetworkCredential(settings.ProxyUser, settings.ProxyPwd);
            }
            try
            {
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                }
                // HttpWebRequest raises WebException for error status codes, so those usually end
                // in the connection-problem message rather than the wrong-code branch.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        StreamReader sr = new StreamReader(response.GetResponseStream());
                        Util.Key = sr.ReadToEnd();
                        sr.Close();
                    }
                    else
                    {
                        throw new Exception(string.Format(Dict.Singleton["register_wrongcode"], response.StatusCode));
                    }
                }
            }
            catch (WebException)
            {
                // Timeouts, name-resolution failures and protocol errors all become one translated
                // message; the WebException detail is dropped.
                throw new Exception(Dict.Singleton["register_connectionproblem"]);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; its texts are overwritten by SetLanguage, and the Click and Load
        /// handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxName = new System.Windows.Forms.TextBox();
            this.textBoxCompany = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxEmail = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.comboBoxCountry = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textBoxLicenseKey = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(412, 42);
            this.label1.TabIndex = 0;
            this.label1.Text = "In order to use XML Printer, you need to register your copy. The registration is FREE and implies no obligations for you. Fields marked with * are required.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 58);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Your name *";
            // 
            // textBoxName
            // 
            this.textBoxName.Location = new System.Drawing.Point(160, 55);
            this.textBoxName.Name = "textBoxName";
            this.textBoxName.Size = new System.Drawing.Size(264, 20);
            this.textBoxName.TabIndex = 2;
            // 
            // textBoxCompany
            // 
            this.textBoxCompany.Location = new System.Drawing.Point(160, 81);
            this.textBoxCompany.Name = "textBoxCompany";
            this.textBoxCompany.Size = new System.Drawing.Size(264, 20);
            this.textBoxCompany.TabIndex = 4;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 84);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(51, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Company";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 110);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(42, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "E-mail *";
            // 
            // textBoxEmail
            // 
            this.textBoxEmail.Location = new System.Drawing.Point(160, 107);
            this.textBoxEmail.Name = "textBoxEmail";
            this.textBoxEmail.Size = new System.Drawing.Size(264, 20);
            this.textBoxEmail.TabIndex = 6;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 137);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(50, 13);
            this.label5.TabIndex = 7;
            this.label5.Text = "Country *";
            // 
            // comboBoxCountry
            // 
            this.comboBoxCountry.DropDownHeight = 150;
            this.comboBoxCountry.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCountry.FormattingEnabled = true;
            this.comboBoxCountry.IntegralHeight = false;
            this.comboBoxCountry.Location = new System.Drawing.Point(160, 134);
            this.comboBoxCountry.Name = "comboBoxCountry";
            this.comboBoxCountry.Size = new System.Drawing.Size(264, 21);
            this.comboBoxCountry.TabIndex = 8;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 179);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(398, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "If you already have a valid license number ignore the fields above and enter it here:";
            // 
            // textBoxLicenseKey
            // 
            this.textBoxLicenseKey.Location = new System.Drawing.Point(160, 195);
            this.textBoxLicenseKey.Name = "textBoxLicenseKey";
            this.textBoxLicenseKey.Size = new System.Drawing.Size(264, 20);
            this.textBoxLicenseKey.TabIndex = 11;
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(15, 166);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(409, 5);
            this.groupBox1.TabIndex = 9;
            this.groupBox1.TabStop = false;
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(268, 221);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 12;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(349, 221);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 13;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // RegisterForm
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(436, 255);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.comboBoxCountry);
            this.Controls.Add(this.textBoxLicenseKey);
            this.Controls.Add(this.textBoxEmail);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.textBoxCompany);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBoxName);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RegisterForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Register XML Printer";
            this.Load += new System.EventHandler(this.RegisterForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

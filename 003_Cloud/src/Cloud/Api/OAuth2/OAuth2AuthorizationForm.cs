using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cloud.Api.OAuth2
{
    /// <summary>
    /// Sign-in dialog of OAuth2Client.Authorize(): shows the authorization address to open in a browser
    /// and takes the address the browser was redirected to (or the bare code) that the user pastes.
    /// DialogResult is OK only when a code was taken.
    /// </summary>
    public class OAuth2AuthorizationForm : Form
    {
        private readonly TextBox _url = new TextBox();
        private readonly TextBox _redirect = new TextBox();

        public string Code { get; private set; }

        public OAuth2AuthorizationForm()
        {
            Text = "Authorize";
            ClientSize = new Size(560, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            var urlLabel = new Label { Text = "Open this address in a browser and sign in:", Location = new Point(10, 10), AutoSize = true };
            _url.SetBounds(10, 30, 540, 20);
            _url.ReadOnly = true;
            var redirectLabel = new Label { Text = "Paste the address you were sent to (or the code):", Location = new Point(10, 65), AutoSize = true };
            _redirect.SetBounds(10, 85, 540, 20);

            var ok = new Button { Text = "OK", Location = new Point(394, 130), Size = new Size(75, 26) };
            var cancel = new Button { Text = "Cancel", Location = new Point(475, 130), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                Code = CodeOf(_redirect.Text.Trim());
                if (!String.IsNullOrEmpty(Code))
                    DialogResult = DialogResult.OK;
            };

            Controls.AddRange(new Control[] { urlLabel, _url, redirectLabel, _redirect, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public void Navigate(string url)
        {
            _url.Text = url;
        }

        /// <summary>
        /// The code parameter of a pasted redirect address, left escaped as it came (Process unescapes it),
        /// or the pasted text itself when it is no address.
        /// </summary>
        private static string CodeOf(string pasted)
        {
            int query = pasted.IndexOf('?');
            if (query < 0)
                return pasted;
            foreach (string pair in pasted.Substring(query + 1).Split('&', '#'))
            {
                if (pair.StartsWith("code=", StringComparison.Ordinal))
                    return pair.Substring(5);
            }
            return null;
        }
    }
}

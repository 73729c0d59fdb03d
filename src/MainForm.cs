using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Gallato
{
    /// <summary>
    /// The window: reads the models for a key, then adds the provider to CC Switch or, in the
    /// direct mode, writes the Codex config with a backup that can be restored.
    /// </summary>
    public class MainForm : Form
    {
        private readonly TextBox keyBox = new TextBox { UseSystemPasswordChar = true };
        private readonly ComboBox modelBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox directBox = new CheckBox { Text = "直接写入 Codex 配置" };
        private readonly Button readButton = new Button { Text = "读取模型" };
        private readonly Button addButton = new Button { Text = "添加到 CC Switch" };
        private readonly Button restoreButton = new Button { Text = "恢复", Enabled = false };
        private readonly Button installButton = new Button { Text = "安装 CC Switch" };
        private readonly string prefillModel;
        private string backupDirectory;

        public MainForm() : this(null) { }

        public MainForm(ProtocolIntegration.Prefill prefill)
        {
            Text = "青禾 API · Codex 配置助手";
            ClientSize = new Size(500, 180);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = "青禾平台密钥", Location = new Point(16, 22), AutoSize = true });
            Controls.Add(new Label { Text = "模型", Location = new Point(16, 62), AutoSize = true });
            keyBox.SetBounds(130, 18, 240, 24);
            readButton.SetBounds(380, 16, 104, 28);
            modelBox.SetBounds(130, 58, 354, 24);
            directBox.SetBounds(130, 94, 354, 24);
            addButton.SetBounds(130, 134, 170, 30);
            restoreButton.SetBounds(310, 134, 80, 30);
            installButton.SetBounds(16, 134, 104, 30);
            Controls.AddRange(new Control[] { keyBox, readButton, modelBox, directBox, addButton, restoreButton, installButton });
            AcceptButton = addButton;
            if (prefill != null)
            {
                keyBox.Text = prefill.Key;
                prefillModel = prefill.Model;
            }
            // A list read for one key is not offered for another.
            keyBox.TextChanged += delegate { modelBox.Items.Clear(); };
            readButton.Click += ReadModels;
            addButton.Click += delegate { Guard(Add); };
            restoreButton.Click += delegate { Guard(Restore); };
            installButton.Click += delegate { Guard(CCSwitchIntegration.OpenInstallGuide); };
        }

        public bool UsesNativeImport { get { return !directBox.Checked; } }

        private async void ReadModels(object sender, EventArgs e)
        {
            readButton.Enabled = false;
            try
            {
                List<string> models = await ApiClient.FetchModelsAsync(keyBox.Text);
                modelBox.Items.Clear();
                modelBox.Items.AddRange(models.ToArray());
                modelBox.SelectedIndex = Math.Max(0, models.IndexOf(prefillModel));
            }
            catch (SafeException exception) { Tell(exception.Message, MessageBoxIcon.Warning); }
            finally { readButton.Enabled = true; }
        }

        private void Add()
        {
            string model = modelBox.SelectedItem as string;
            if (UsesNativeImport)
            {
                string name = CCSwitchIntegration.AddProvider(keyBox.Text, model);
                MessageBox.Show(this, CCSwitchIntegration.PendingMessage + Environment.NewLine + Environment.NewLine + name, CCSwitchIntegration.PendingTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            string backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gallato", "backups");
            backupDirectory = ConfigurationService.ApplyValidated(home, keyBox.Text, model, backups, null).BackupDirectory;
            restoreButton.Enabled = true;
            Tell("已写入 Codex 配置。原文件备份在：" + Environment.NewLine + backupDirectory, MessageBoxIcon.Information);
        }

        private void Restore()
        {
            ConfigurationService.Restore(backupDirectory);
            restoreButton.Enabled = false;
            Tell("已恢复写入前的 Codex 配置。", MessageBoxIcon.Information);
        }

        private void Guard(Action action)
        {
            try { action(); }
            catch (SafeException exception) { Tell(exception.Message, MessageBoxIcon.Warning); }
        }

        private void Tell(string message, MessageBoxIcon icon)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, icon);
        }
    }
}

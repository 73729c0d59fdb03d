using System;
using System.Windows.Forms;

namespace Gallato
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--self-test")
                return TestRunner.Run();
            ProtocolIntegration.Register(Application.ExecutablePath);
            ProtocolIntegration.Prefill prefill = null;
            if (args.Length > 0 && args[0].StartsWith("gallatoapi:", StringComparison.OrdinalIgnoreCase))
            {
                try { prefill = ProtocolIntegration.Parse(args[0]); }
                catch (SafeException exception) { MessageBox.Show(exception.Message, "青禾 API"); }
            }
            Application.EnableVisualStyles();
            Application.Run(new MainForm(prefill));
            return 0;
        }
    }
}

/*
 * A WPF window that shows pre-receipt text and can print it. The constructor turns <BREAK> markers
 * into line breaks and shows each non-blank line. Printing rebuilds the lines from the saved text
 * and sends them to the report printer as "left" elements.
 */
namespace Resto.Front.Api.RalvoRio {
    using System;
    using System.Linq;
    using System.Windows.Controls;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Attributes.JetBrains;
    using Resto.Front.Api.UI;
    using System.Windows;
    using System.Xml.Linq;
    using Resto.Front.Api.Data.Print;
    using Newtonsoft.Json;

    public partial class Precheque : Window {
        string Text;
        public Precheque(String data) {
            InitializeComponent();
            // Keeps the raw text before the markers are replaced, so printing starts from the
            // string as received.
            Text = data;
            data = data.Replace("<BREAK>", "\r\n");
            foreach (string a in data.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                text.AppendText(a + "  " + "\r\n");
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void text_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void Button_Print(object sender, RoutedEventArgs e)
        {
            var doc = new XElement("doc");
            Text = Text.Replace("<BREAK>", "\r\n");
            // Splitting on both characters leaves an empty string between each \r and \n. The
            // blank check drops it, so "A<BREAK>B" gives exactly two elements.
            foreach (string a in Text.Split(new char[] { '\r', '\n' }))
            {

                if (!string.IsNullOrWhiteSpace(a))
                {
                    doc.Add(
                        new XElement("left", a)
                    );
                }
            }
            var printer = PluginContext.Operations.GetReportPrinter();
            PluginContext.Log.Info("pr " + printer?.Id.ToString() + " " + printer?.CheckIsConfigured.ToString());
            // Calls GetReportPrinter again instead of reusing the printer that was logged above.
            PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc, false);
        }
    }
}

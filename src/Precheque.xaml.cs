/*
 * Shows precheque text in a window and can print it. <BREAK> markers become line breaks, and blank
 * lines are left out both on screen and on paper.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Resto.Front.Api.RalvoRio.Logger;

namespace Resto.Front.Api.RalvoRio
{
    /// <summary>
    /// Interaction logic for Precheque.xaml
    /// </summary>
    public partial class Precheque : Window
    {
        private static readonly PluginLogger _logger = new PluginLogger("Precheque");

        /// <summary>
        /// Holds the unaltered input so printing can rebuild lines independently of the displayed
        /// text.
        /// </summary>
        private string Text;

        /// <remarks>In UI thread.</remarks>
        public Precheque(string data)
        {
            InitializeComponent();
            Text = data;
            // For example, "A<BREAK>B" is shown as two lines, A and B.
            data = data.Replace("<BREAK>", "\r\n");
            foreach (var line in data.Split(new char[] { '\n'}, System.StringSplitOptions.RemoveEmptyEntries).Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                this.text.AppendText(line + "  \r\n");
            }
        }


        /// <remarks>In UI thread.</remarks>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void text_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void Button_Print(object sender, RoutedEventArgs e)
        {
            XElement root = new XElement("doc");
            // Overwriting Text removes all markers, so printing again yields the same document.
            Text = Text.Replace("<BREAK>", "\r\n");
            // Splitting on both '\r' and '\n' leaves empty strings between them; the check below
            // drops those.
            foreach (var line in Text.Split(new char[] { '\r', '\n'}))
            {
                if (!string.IsNullOrWhiteSpace(line))
                    root.Add(new XElement("left", line));
            }
            var printer = PluginContext.Operations.GetReportPrinter();
            _logger.Info("pr " + printer?.Id + " " + printer?.CheckIsConfigured, "Button_Print");
            PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), root, false);
        }
    }
}

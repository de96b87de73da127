using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace LoginQueryTicketPrinting.Tests
{
    /// <summary>
    /// Reads what the CUPS-PDF queue "PDF" printed: the PDFs under $HOME/PDF, through pdftotext.
    /// </summary>
    public static class PdfPrinter
    {
        public const string Name = "PDF";

        private static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static int JobCount()
        {
            return Run("lpstat", "-W all -o " + Name).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Waits up to 60 seconds for a PDF whose text holds every one of the words, and returns that text.
        /// </summary>
        public static string WaitForText(params string[] words)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF");
            for (int i = 0; i < 120; i++)
            {
                if (Directory.Exists(folder))
                {
                    foreach (string pdf in Directory.GetFiles(folder, "*.pdf"))
                    {
                        string text = Run("pdftotext", "\"" + pdf + "\" -");
                        if (words.All(text.Contains))
                        {
                            return text;
                        }
                    }
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("no PDF holds " + string.Join(", ", words));
        }
    }
}

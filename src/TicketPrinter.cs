/*
 * Prints a receipt built from PrinterItems added in order, each drawn below the one before it on a
 * single page; the paper width and printer name come from the stored configuration.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using log4net;

namespace LoginQueryTicketPrinting
{
    public class TicketPrinter
    {
        private List<PrinterItem> _printer_items;
        private PrintDocument _print_document;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public TicketPrinter()
        {
            _printer_items = new List<PrinterItem>();
            // initial margins :top=0, left=0
            PrintDocument pd = new PrintDocument();
            pd.PrintController = new StandardPrintController();
            pd.DefaultPageSettings.Margins.Top = 0;
            pd.DefaultPageSettings.Margins.Left = 0;

            // paper size settings
            LocalConfigureFileMeta.ConfigureFile stored_msg = LocalConfigureFileMeta.GetObject().StoredMsg;
            // Paper width in hundredths of an inch, taken from the configured millimetres: 80 mm
            // gives 314. The height is fixed at 5000, which is 50 inches.
            int width = (int)(Utility.MillimeterToInch(stored_msg.print_width_type) * 100);
            pd.DefaultPageSettings.PaperSize = new PaperSize("SpecimenLabel", width, 5000);
            pd.PrinterSettings.PrinterName = stored_msg.printer_name;

            //// initial document core data
            pd.PrintPage += new PrintPageEventHandler(PrintDocPrint);

            _print_document = pd;
        }

        public TicketPrinter AddItem(PrinterItem item)
        {
            _printer_items.Add(item);
            // Returns itself so that AddItem calls can be chained before Print.
            return this;
        }
        public void Print()
        {
            _print_document.Print();
        }

        private void PrintDocPrint(object sender, PrintPageEventArgs ev)
        {
            Graphics graph = ev.Graphics;
            float next_y = 0;
            // Points match the units StringPrinterItem uses for its widths.
            graph.PageUnit = GraphicsUnit.Point;
            foreach (var item in _printer_items)
            {
                // Each item's returned y becomes the next item's starting position.
                next_y = item.Print(graph, next_y);
            }
        }
    }
}

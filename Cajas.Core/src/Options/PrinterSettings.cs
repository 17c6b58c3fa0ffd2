/*
 * Ticket printer name and a flag for showing the print dialog, off by default.
 */
namespace Cajas.Core.Options;

public class PrinterSettings
{
    public string TicketPrinterName { get; set; } = "POS-80C";
    public bool UsePrintDialog { get; set; } = false;
}

/*
 * Wraps the list of printer names that AvailablePrinters returns; the list starts null.
 */
using System.Collections.Generic;

namespace RenvaVik.Common.Models
{
    public class Printers
    {
        public List<string> printers { get; set; }
    }
}

/*
 * Starts the message loop with a new ShipmentForm as the main window.
 */
using System;
using System.Windows.Forms;

namespace Shipment
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new ShipmentForm());
        }
    }
}

// Stand-in for the handheld's scanner library Symbol.Barcode2: the scanner is a device and is not
// rebuilt. Each line on the program's standard input is one scan. It is handed to the attached
// scan handler, on the thread that initialised the scanner, as SUCCESS while scanning is started;
// a line read while it is stopped is dropped. At the end of the input it stops quietly.

#region Using directives

using System;
using System.Collections.Generic;
using System.Threading;

#endregion

namespace Symbol.Barcode2
{
    public enum Results
    {
        SUCCESS,
        E_SCN_DEVICEFAILURE,
        E_SCN_READCANCELLED,
        E_SCN_READTIMEOUT
    }

    public enum States
    {
        SCAN_DISABLED,
        SCAN_ENABLED,
        SCANNER_IDLE
    }

    public class ScanData
    {
        public ScanData(Results result, string text)
        {
            Result = result;
            Text = text;
        }

        public Results Result { get; private set; }
        public string Text { get; private set; }
    }

    public class ScanDataCollection
    {
        private ScanData first;

        public ScanDataCollection(ScanData first)
        {
            this.first = first;
        }

        public ScanData GetFirst
        {
            get { return first; }
        }
    }

    public class StatusData
    {
        public States State { get; set; }
    }

    public class Barcode2
    {
        public delegate void OnScanHandler(ScanDataCollection scanDataCollection);
        public delegate void OnStatusHandler(StatusData statusData);
    }

    public class API
    {
        // Standard input is read by one thread for the whole program; each line goes to every
        // initialised scanner.
        private static readonly List<API> scanners = new List<API>();
        private static Thread reader;

        private SynchronizationContext context;
        private Barcode2.OnScanHandler scanHandlers;
        private Barcode2.OnStatusHandler statusHandlers;
        private volatile bool scanning;

        public bool InitBarcode()
        {
            context = SynchronizationContext.Current ?? new SynchronizationContext();
            lock (scanners)
            {
                scanners.Add(this);
                if (reader == null)
                {
                    reader = new Thread(ReadInput);
                    reader.IsBackground = true;
                    reader.Start();
                }
            }
            return true;
        }

        public void TerminateBarcode()
        {
            StopScan();
            lock (scanners)
                scanners.Remove(this);
        }

        public void StartScan(bool continuous)
        {
            SetScanning(true);
        }

        public void StopScan()
        {
            SetScanning(false);
        }

        public void AttachScanNotify(Barcode2.OnScanHandler handler)
        {
            scanHandlers += handler;
        }

        public void DetachScanNotify(Barcode2.OnScanHandler handler)
        {
            scanHandlers -= handler;
        }

        public void AttachStatusNotify(Barcode2.OnStatusHandler handler)
        {
            statusHandlers += handler;
        }

        public void DetachStatusNotify(Barcode2.OnStatusHandler handler)
        {
            statusHandlers -= handler;
        }

        private void SetScanning(bool started)
        {
            if (scanning == started)
                return;
            scanning = started;
            Barcode2.OnStatusHandler handlers = statusHandlers;
            if (handlers != null)
                handlers(new StatusData { State = started ? States.SCAN_ENABLED : States.SCAN_DISABLED });
        }

        private void Deliver(string line)
        {
            context.Post(delegate
            {
                Barcode2.OnScanHandler handlers = scanHandlers;
                if (scanning && handlers != null)
                    handlers(new ScanDataCollection(new ScanData(Results.SUCCESS, line)));
            }, null);
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                lock (scanners)
                {
                    foreach (API scanner in scanners)
                        scanner.Deliver(line.Trim());
                }
            }
        }
    }
}

using System;

namespace KTCommon.Old
{
    /// <summary>
    /// A product of a task: Quantity is the count of packages entered, TotalQuantity what the
    /// task holds, OnSlot what is already on the slot.
    /// </summary>
    public class Offering
    {
        public string Name { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public double TotalQuantity { get; set; }
        public double OnSlot { get; set; }
        public Barcode[] Barcodes { get; set; }
    }

    /// <summary>
    /// A barcode of a product; Quantifier is how many units one scan of it stands for.
    /// </summary>
    public class Barcode
    {
        public string Code { get; set; }
        public double Quantifier { get; set; }
    }

    public class Slot
    {
        public Slot(string code)
        {
            Code = code;
        }

        public string Code { get; set; }
    }

    public class OfferingsEventArgs : EventArgs
    {
        public Offering[] Offerings { get; set; }
        // The index of the chosen barcode, -1 for none.
        public int SelectedBarcode { get; set; }
        public bool Print { get; set; }
    }
}

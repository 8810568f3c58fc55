namespace KTCommon.Old
{
    public enum TaskType
    {
        Shipment
    }

    public enum TaskStatus
    {
        Standby,
        PartialReady,
        Complete
    }

    /// <summary>
    /// A task of the warehouse: for a shipment, an invoice whose products go onto its slot.
    /// </summary>
    public class Task
    {
        public Task(TaskType type)
        {
            Type = type;
        }

        public string ID { get; set; }
        public string Number { get; set; }
        public string Account { get; set; }
        public string SupplierSF { get; set; }
        public double TotalAmount { get; set; }
        public double OnSlotAmount { get; set; }
        public TaskStatus Status { get; set; }
        public TaskType Type { get; set; }
    }
}

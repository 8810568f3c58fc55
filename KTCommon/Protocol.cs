#region Using directives

using KTCommon.Old;
using Newtonsoft.Json;

#endregion

namespace KTCommon
{
    public enum Operation
    {
        Undefine,
        Login,
        TaskList,
        GetTask,
        GetCustomerSlot,
        GetToSlot,
        GetInvoiceSlots,
        OfferingCodeWithAdd,
        Ship,
        PreviewOffering,
        OfferingBarcodes,
        SaveOfferingBarcodes,
        PrintBarcode
    }

    public enum RESULT
    {
        Success,
        EmptyResponse,
        BadOfferingCode,
        Error
    }

    /// <summary>
    /// A request to the warehouse server; it goes as one frame of JSON.
    /// </summary>
    public class Request
    {
        [JsonConstructor]
        public Request(Operation method)
        {
            Method = method;
        }

        public Request(Operation method, string login, string password)
            : this(method)
        {
            Login = login;
            Password = password;
        }

        public Operation Method { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string ID { get; set; }
        public string Code { get; set; }
        // The page number, from 1, for the list requests.
        public int Count { get; set; }
        public Task[] Tasks { get; set; }
        public Offering[] Offerings { get; set; }
        public Slot[] Slots { get; set; }
    }

    /// <summary>
    /// The server's answer; Method is the operation of the request that it answers.
    /// </summary>
    public class Response
    {
        public Operation Method { get; set; }
        public RESULT Result { get; set; }
        public string Message { get; set; }
        public Task[] Tasks { get; set; }
        public Offering[] Offerings { get; set; }
        public Slot[] Slots { get; set; }
    }
}

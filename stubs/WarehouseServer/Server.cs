// Stand-in for the warehouse server, which can't be had here. It speaks the same protocol on
// loopback (one BinaryWriter string of JSON a request, one a response, through KTCommon's
// Request, Response and Json.Converter) and keeps its data in memory, loaded from warehouse.json.

#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using KTCommon;
using KTCommon.Old;

#endregion

namespace WarehouseServer
{
    public class User
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }

    public class Product : Offering
    {
        public double Price { get; set; }
    }

    public class StoredTask
    {
        public string Number { get; set; }
        public string Account { get; set; }
        public string InvoiceSlot { get; set; }
        public string ToSlot { get; set; }
        public bool Shipped { get; set; }
        public List<Product> Products { get; set; }
    }

    public class Data
    {
        public List<User> Users { get; set; }
        public List<StoredTask> Tasks { get; set; }
    }

    public class Server
    {
        private const int PageSize = 3;
        private static readonly Operation[] Served = { Operation.Login, Operation.GetTask, Operation.TaskList,
            Operation.GetInvoiceSlots, Operation.OfferingCodeWithAdd, Operation.Ship, Operation.PreviewOffering,
            Operation.OfferingBarcodes, Operation.SaveOfferingBarcodes, Operation.PrintBarcode };
        public readonly Data Data;

        public Server(string dataFile)
        {
            Data = Json.Converter.Deserialize<Data>(File.ReadAllText(dataFile));
        }

        /// <summary>
        /// Listens on loopback (port 0 takes a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread serving = new Thread(delegate() { Serve(client); });
                    serving.IsBackground = true;
                    serving.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                BinaryReader reader = new BinaryReader(client.GetStream(), Encoding.UTF8);
                BinaryWriter writer = new BinaryWriter(client.GetStream(), Encoding.UTF8);
                try
                {
                    while (true)
                    {
                        Request request = Json.Converter.Deserialize<Request>(reader.ReadString());
                        Response response;
                        lock (Data)
                            response = Handle(request);
                        writer.Write(Json.Converter.Serialize(response));
                    }
                }
                catch (IOException)
                {
                    // The program closed the connection.
                }
            }
        }

        public Response Handle(Request request)
        {
            Response response = new Response();
            response.Method = request.Method;
            response.Result = RESULT.Success;
            if (Array.IndexOf(Served, request.Method) < 0)
            {
                response.Method = Operation.Undefine;
                return Answer(response, RESULT.Error, "Неизвестная операция " + request.Method);
            }

            StoredTask task = null;
            if (request.Method != Operation.Login && request.Method != Operation.TaskList)
            {
                string id = request.Method == Operation.GetTask ? request.Tasks[0].ID : request.ID;
                task = Data.Tasks.Find(t => t.Number == id && !t.Shipped);
                if (task == null)
                    return Answer(response, request.Method == Operation.GetTask ? RESULT.EmptyResponse : RESULT.Error, "Задание " + id + " не найдено");
                response.Tasks = new Task[] { ToTask(task) };
                response.Slots = new Slot[] { new Slot(task.InvoiceSlot) };
            }

            switch (request.Method)
            {
                case Operation.Login:
                    if (!Data.Users.Exists(u => u.Login == request.Login && u.Password == request.Password))
                        response.Result = RESULT.EmptyResponse;
                    return response;

                case Operation.GetTask:
                    return response;

                case Operation.TaskList:
                    response.Tasks = Page(Data.Tasks.Where(t => !t.Shipped), request.Count).Select(ToTask).ToArray();
                    return response.Tasks.Length > 0 ? response : Answer(response, RESULT.EmptyResponse, "Нет заданий");

                case Operation.GetInvoiceSlots:
                    response.Slots = new Slot[] { new Slot(task.InvoiceSlot), new Slot(task.ToSlot) };
                    return response;

                case Operation.OfferingCodeWithAdd:
                    return request.Offerings == null ? FindByCode(response, task, request.Code) : Add(response, task, request.Offerings[0]);

                case Operation.Ship:
                    if (response.Tasks[0].Status == TaskStatus.Standby)
                        return Answer(response, RESULT.Error, "На ячейке счёта ничего нет");
                    task.Shipped = true;
                    response.Tasks[0].Status = TaskStatus.Standby;
                    return response;

                case Operation.PreviewOffering:
                    response.Offerings = Page(task.Products, request.Count).ToArray();
                    return response.Offerings.Length > 0 ? response : Answer(response, RESULT.EmptyResponse, "Нет продуктов");
            }

            if (request.Method == Operation.PrintBarcode)
            {
                // The label printer is a device: the label goes to this server's output.
                Barcode label = request.Offerings[0].Barcodes[0];
                Console.WriteLine("Этикетка: " + request.Offerings[0].Name + " | " + label.Code + " | " + label.Quantifier);
                return Answer(response, RESULT.Success, "Этикетка " + label.Code + " отправлена на печать");
            }

            Product product = task.Products.Find(p => p.Name == request.Offerings[0].Name);
            if (product == null)
                return Answer(response, RESULT.EmptyResponse, "Продукт не найден");
            if (request.Method == Operation.SaveOfferingBarcodes)
            {
                product.Barcodes = request.Offerings[0].Barcodes;
                response.Message = "Штрих-коды сохранены";
            }
            response.Offerings = new Offering[] { product };
            return response;
        }

        /// <summary>
        /// The task's products that have the code, the matched barcode first in each.
        /// </summary>
        private Response FindByCode(Response response, StoredTask task, string code)
        {
            response.Offerings = task.Products.Where(p => p.Barcodes.Any(b => b.Code == code)).Select(p => new Offering
            {
                Name = p.Name,
                Unit = p.Unit,
                TotalQuantity = p.TotalQuantity,
                OnSlot = p.OnSlot,
                Barcodes = p.Barcodes.OrderBy(b => b.Code != code).ToArray()
            }).ToArray();
            if (response.Offerings.Length == 0)
                return Answer(response, RESULT.BadOfferingCode, "Неизвестный код " + code + "@Штрих-код " + code + " не найден в задании!");
            return response;
        }

        /// <summary>
        /// Puts the packages of the offering onto the invoice slot, never more than remains.
        /// </summary>
        private Response Add(Response response, StoredTask task, Offering offering)
        {
            Product product = task.Products.Find(p => p.Name == offering.Name);
            Barcode barcode = product == null ? null : Array.Find(product.Barcodes, b => b.Code == offering.Barcodes[0].Code);
            if (barcode == null)
                return Answer(response, RESULT.Error, "Продукт не найден");

            double added = offering.Quantity * barcode.Quantifier;
            if (added <= 0 || product.OnSlot + added - product.TotalQuantity > 0.0001)
                return Answer(response, RESULT.Error, "Недопустимое количество");

            product.OnSlot += added;
            response.Tasks[0] = ToTask(task);
            return Answer(response, RESULT.EmptyResponse, "Добавлено: " + product.Name + " " + added + " " + product.Unit);
        }

        private static IEnumerable<T> Page<T>(IEnumerable<T> items, int page)
        {
            return items.Skip((Math.Max(page, 1) - 1) * PageSize).Take(PageSize);
        }

        private static Response Answer(Response response, RESULT result, string message)
        {
            response.Result = result;
            response.Message = message;
            return response;
        }

        private static Task ToTask(StoredTask stored)
        {
            Task task = new Task(TaskType.Shipment);
            task.ID = stored.Number;
            task.Number = stored.Number;
            task.Account = stored.Account;
            task.SupplierSF = stored.InvoiceSlot;
            task.TotalAmount = Math.Round(stored.Products.Sum(p => p.TotalQuantity * p.Price), 2);
            task.OnSlotAmount = Math.Round(stored.Products.Sum(p => p.OnSlot * p.Price), 2);
            if (stored.Shipped || stored.Products.All(p => p.OnSlot <= 0))
                task.Status = TaskStatus.Standby;
            else if (stored.Products.All(p => p.OnSlot >= p.TotalQuantity))
                task.Status = TaskStatus.Complete;
            else
                task.Status = TaskStatus.PartialReady;
            return task;
        }
    }
}

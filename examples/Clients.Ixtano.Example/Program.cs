// Пример хоста: читает IxtanoConfig, создаёт клиентов Ixtano и выполняет их задачи.
// Usage: dotnet run --project examples/Clients.Ixtano.Example -- <ixtano.json> [--product <id>...] [--cheque <orderId> <url>]
using System;
using System.IO;
using System.Linq;
using Clients.Ixtano.Clients;
using Clients.Ixtano.Models;
using LazyCache;
using Newtonsoft.Json;
using Serilog;

// Reads the JSON config named by the first argument and builds a console logger and one cache
// shared by both REST clients and the WebSocket client. It prints each client answer as indented
// JSON, subscribes to organization changes, starts the WebSocket client and waits for Enter.
var config = JsonConvert.DeserializeObject<IxtanoConfig>(File.ReadAllText(args[0]));
var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var cache = new CachingService();
var organizationClient = new OrganizationClient(config, logger, cache);
var menuItemsClient = new MenuItemsClient(config, logger, cache);
var webSocketClient = new WebSocketOrganizationClient(organizationClient, cache, logger, config);

void Print(string title, object value) => Console.WriteLine($"{title}: {JsonConvert.SerializeObject(value, Formatting.Indented)}");

Print("Organizations", organizationClient.GetOrganizations());
Print("This terminal's organization", organizationClient.GetOrganization());
Print("Cheque QR URL", organizationClient.GetQrCodeValue());
Print("Menu", menuItemsClient.GetMenuItems());

// Takes the arguments after --product up to the next one starting with --, so "a.json --product g1
// g2 --cheque ..." gives [g1, g2]; without --product the list is empty, and a value that is not a
// Guid makes Guid.Parse throw.
var productIds = args.SkipWhile(item => item != "--product").Skip(1).TakeWhile(item => !item.StartsWith("--")).Select(Guid.Parse).ToList();
Print("Products found", menuItemsClient.GetProduct(productIds));

// IndexOf gives -1 when --cheque is absent; when present, the order id and URL must be the next
// two arguments.
var cheque = Array.IndexOf(args, "--cheque");
if (cheque >= 0)
{
    Print("Cheque link saved", menuItemsClient.SaveFiscalCheque(Guid.Parse(args[cheque + 1]), args[cheque + 2]));
}

webSocketClient.GetChangeOrganizationSetting().Subscribe(
    organization => Print("Organization changed", organization),
    error => Console.WriteLine($"Organization updates failed: {error.Message}"),
    () => Console.WriteLine("Organization updates completed"));
webSocketClient.Start();
Console.WriteLine("Waiting for organization updates; press Enter to stop.");
Console.ReadLine();

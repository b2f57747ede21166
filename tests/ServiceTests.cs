/*
 * Integration tests that run the plugin against real sockets, processes and files: the waiter HTTP
 * API, releasing the server port on Dispose, uploading the menu and stop list to a local S3
 * emulator, syncing saved records to other terminals, keeping storage across a reload, and reading
 * interface text. Tests that open ports ask JsonServer for a free one and shut the server or
 * process down in finally blocks, so a failed assertion does not leave it running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.RalvoRio;
using Resto.Front.Api.RalvoRio.Models;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.Stub;
using Services;
using Xunit;
using Plugin = Resto.Front.Api.RalvoRio.RalvoRio;

namespace RalvoRio.Tests;

public class ServiceTests : Harness
{
    [Fact]
    public void WaiterApiChecksInReportsAndChecksOut()
    {
        var server = new HttpServer(2);
        // The plugin's request handler is bound by name to a standalone server, so the test drives
        // it without starting the whole plugin.
        server.ProcessRequest += (Action<HttpListenerContext>)Delegate.CreateDelegate(typeof(Action<HttpListenerContext>), Plugin, "Server_ProcessRequest");
        var port = JsonServer.FreePort();
        server.Start(port);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            var order = NewOrder(200, 150);
            (HttpStatusCode, string) Send(HttpMethod method, string action, string body = null)
            {
                var request = new HttpRequestMessage(method, $"orders/{order.Id}/{action}");
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                var response = http.SendAsync(request).Result;
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }

            // An unknown phone number still gets a JSON reply, whose WaiterMessage carries the
            // localized guest-not-found text.
            var unknown = Send(HttpMethod.Post, "checkin", "{\"Value\":\"+70000000000\"}");
            Assert.Equal(Ui.GuestNotFound, (string)JObject.Parse(unknown.Item2)["WaiterMessage"]);

            // A successful check-in returns 204 and stores the guest's phone in the order data.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Post, "checkin", "{\"Value\":\"" + Anna + "\"}").Item1);
            Assert.Equal(Anna, Data(order.Id).response.phone);
            Assert.Equal(300m, (decimal)JObject.Parse(Send(HttpMethod.Get, "loyalty").Item2)["UserWallets"][0]["Balance"]);
            Assert.Equal(175m, (decimal)JObject.Parse(Send(HttpMethod.Get, "paymentLimits").Item2)["BonusSum"]);
            // An action the handler does not recognize is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "unknown").Item1);

            // Deleting the check-in removes both the stored data and the client attached to the
            // order.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "checkin").Item1);
            Assert.Null(Data(order.Id));
            Assert.Empty(order.Clients);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void DisposeStopsTheWaiterServer()
    {
        var server = new HttpServer(1);
        var port = JsonServer.FreePort();
        server.Start(port);
        // The running server is placed into the plugin's private field so that Dispose has a
        // server to stop.
        typeof(Plugin).GetField("server", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Plugin, server);

        // Without WPF here, Dispose goes no further than the UI dispatcher, which it reaches after the server.
        Assert.ThrowsAny<Exception>(() => Plugin.Dispose());

        // Binding a new listener to the same port succeeds only if Dispose released it, and Start
        // would throw otherwise.
        var free = new TcpListener(IPAddress.Loopback, port);
        free.Start();
        free.Stop();
    }

    [Fact]
    public void MenuAndStopListAreUploadedToTheBucket()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "node_modules"))) root = Path.GetDirectoryName(root);
        var port = JsonServer.FreePort();
        // The emulator runs silently on the free port with a "menu" bucket, and it stores its data
        // under the host's data directory.
        var s3 = Process.Start(new ProcessStartInfo("node", $"node_modules/s3rver/bin/s3rver.js -d \"{Path.Combine(Host.DataDirectory, "s3")}\" -a 127.0.0.1 -p {port} -s --configure-bucket menu")
        {
            WorkingDirectory = Path.Combine(root, "stubs"),
            UseShellExecute = false
        });
        try
        {
            // Polls until the emulator accepts TCP connections, since the process starts up
            // asynchronously.
            Eventually(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 20);
            Settings.Default.s3_url = $"http://127.0.0.1:{port}";
            Settings.Default.key_name = Settings.Default.key_value = "S3RVER";
            var soup = new Product { Name = "Soup", Price = 120 };
            var group = new ProductGroup { Name = "Kitchen" };
            group.Products.Add(soup);
            Host.Groups.Add(group);
            Host.Products.Add(new Product { Name = "Lemonade", Price = 90 });
            // The stop list holds 3 portions of soup, with no size given, and this value should
            // appear as "remainings" in the uploaded file.
            Host.StopList[new Resto.Front.Api.Data.Assortment.ProductAndSize(soup, null)] = 3;

            // Invokes the menu button handler with the host's view manager and printer, which
            // triggers both uploads.
            Call("MenuButtonClick", ((Resto.Front.Api.UI.IViewManager)Host.ViewManager, (Resto.Front.Api.UI.IReceiptPrinter)Printer));

            using var http = new HttpClient();
            var menu = http.GetStringAsync($"http://127.0.0.1:{port}/menu/1000_menu.json").Result;
            Assert.Contains("Lemonade", menu);
            Assert.Contains("Soup", menu);
            // s3rver keeps the SDK's aws-chunked body as sent, signature lines around the JSON.
            Assert.Contains("\"remainings\": 3.0", http.GetStringAsync($"http://127.0.0.1:{port}/menu/1000_stoplist.json").Result);
        }
        finally
        {
            // Kills the emulator even when an assertion fails, so the port and process are not
            // left behind.
            s3.Kill();
        }
    }

    [Fact]
    public void SavedRecordReachesTheOtherTerminals()
    {
        var other = new Terminal { Name = "Bar 2" };
        Host.Terminals.Add(other);
        var received = new List<string>();
        // A handler registered on the other terminal collects every payload sent through the
        // "Sync" call.
        Host.RegisterOn<string, string>(other, "Resto.Front.Api.RalvoRio", "Sync", a => { lock (received) received.Add(a.data); return ""; });
        var orderId = Guid.NewGuid();

        // Passing true is what broadcasts the record, and the payload is the item's JSON.
        Plugin.Storage.AddData(new StorageItem { orderId = orderId, identifier = "1001" }, true);

        // Delivery is asynchronous, so the test waits until exactly one payload arrives.
        Eventually(() => { lock (received) return received.Count == 1; });
        Assert.Equal("1001", (string)JObject.Parse(received[0])["identifier"]);
        Assert.Equal(orderId, (Guid)JObject.Parse(received[0])["orderId"]);
    }

    [Fact]
    public void StorageOutlivesARestart()
    {
        var orderId = Guid.NewGuid();
        Plugin.Storage.AddData(new StorageItem { orderId = orderId, write = 42, processed = false }, false);
        Plugin.Storage.Save(orderId, false);

        // A file that cannot be read is not written over with an empty list.
        using (new FileStream(Path.Combine(Host.DataDirectory, "data.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Throws<IOException>(() => new ListStorage<StorageItem>("data.json"));
        }

        // After the lock is released, a fresh storage reads back the saved values.
        var reloaded = new ListStorage<StorageItem>("data.json");
        Assert.Equal(42m, reloaded.GetData(orderId).write);
        Assert.Equal(false, reloaded.GetData(orderId).processed);
    }

    [Fact]
    public void InterfaceTextComesFromTheConfiguredLanguageTable()
    {
        Assert.Equal("ru", Ui.Language);
        Assert.Equal("Гость не найден", Ui.GuestNotFound);
        // The template fills its slots out of argument order: arguments 1, 2, 3 come out as
        // written-off 1, accrued 3 and balance 2.
        Assert.Equal("Списано: 1, Начислено: 3. Баланс: 2", string.Format(Ui.WriteOffAccrueBalanceNotification, 1, 2, 3));
        // A key missing from the table is returned as it is.
        Assert.Equal("NoSuchKey", Ui.Get("NoSuchKey"));
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.RalvoRio.Logger;
using Resto.Front.Api.RalvoRio.Properties;

namespace Resto.Front.Api.RalvoRio;

/// <summary>
/// HTTP+JSON client of the loyalty service. Every call is a POST of the request as JSON to
/// {http|https}://{ApiPath}/{method}; the answer is read into the response type of the request.
/// A transport failure throws; an answer of the service, even an unsuccessful one, is returned.
/// </summary>
public class Api
{
    private static readonly PluginLogger _logger = new PluginLogger(nameof(Api));

    private static readonly Dictionary<Type, (string method, Type response)> Methods = new Dictionary<Type, (string, Type)>
    {
        [typeof(WriteOffRequestRequest)] = ("write-off-request", typeof(WriteOffRequestResponse)),
        [typeof(PurchaseRequest)] = ("purchase", typeof(PurchaseResponse)),
        [typeof(CancelPurchaseRequest)] = ("purchase-cancel", typeof(BaseResponse)),
        [typeof(BuyerRegisterRequest)] = ("buyer-register", typeof(BaseResponse)),
        [typeof(BuyerEditRequest)] = ("buyer-edit", typeof(BaseResponse)),
    };

    public string Token { get; set; }
    public IWebProxy Proxy { get; set; }
    public string CashierName { get; set; }
    public string version_pos { get; set; }
    public string version_plugin { get; set; }

    /// <summary>Sends a request; log false keeps the guest's data out of the log.</summary>
    public BaseResponse send(object request, bool log = true)
    {
        var (method, response) = Methods[request.GetType()];
        return (BaseResponse)Post(method, request, response, log);
    }

    /// <summary>Null when the service knows no buyer by this phone or card.</summary>
    public BuyerInfoResponse BuyerInfo(string identifier)
    {
        var info = (BuyerInfoResponse)Post("buyer-info", new { identifier }, typeof(BuyerInfoResponse), true);
        return info.success ? info : null;
    }

    public bool SendConfirmationCode(string phone, bool registration)
    {
        return ((BaseResponse)Post("send-confirmation-code", new { phone, registration }, typeof(BaseResponse), true)).success;
    }

    public bool VerifyConfirmationCode(string phone, string code)
    {
        return ((BaseResponse)Post("verify-confirmation-code", new { phone, code }, typeof(BaseResponse), false)).success;
    }

    public BuyerGroupsResponse BuyerGroups()
    {
        return (BuyerGroupsResponse)Post("buyer-groups", new { }, typeof(BuyerGroupsResponse), true);
    }

    public BaseResponse get_promocode(string promocode, string phone)
    {
        return (BaseResponse)Post("promocode", new { promocode, phone }, typeof(BaseResponse), true);
    }

    private object Post(string method, object request, Type responseType, bool log)
    {
        var url = (Settings.Default.Https ? "https://" : "http://") + Settings.Default.ApiPath.TrimEnd('/') + "/" + method;
        var body = JsonConvert.SerializeObject(request);
        _logger.Info(log ? $"{url}: {body}" : url, method);

        var http = (HttpWebRequest)WebRequest.Create(url);
        http.Method = "POST";
        http.ContentType = "application/json";
        http.Timeout = http.ReadWriteTimeout = Settings.Default.RequestTimeout * 1000;
        if (Proxy != null)
        {
            http.Proxy = Proxy;
        }
        http.Headers["Authorization"] = "Token " + Token;
        http.Headers["X-Cashier"] = Uri.EscapeDataString(CashierName ?? "");
        http.Headers["X-Version-Pos"] = version_pos ?? "";
        http.Headers["X-Version-Plugin"] = version_plugin ?? "";
        var bytes = Encoding.UTF8.GetBytes(body);
        using (var stream = http.GetRequestStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        string answer;
        try
        {
            using var response = (HttpWebResponse)http.GetResponse();
            answer = Read(response);
        }
        catch (WebException e) when (e.Response is HttpWebResponse error)
        {
            // The service answers its refusals with an error status and a JSON body.
            answer = Read(error);
        }
        _logger.Info(log ? answer : $"{answer.Length} chars", method);
        return JsonConvert.DeserializeObject(answer, responseType);
    }

    private static string Read(WebResponse response)
    {
        using var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

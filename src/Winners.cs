/*
 * Wraps HTTP calls to the configured server. Get and Send build the URL from the server setting
 * and send a token Authorization header. They return the response text, or null with error set,
 * and catch every exception themselves. FindCard, GetActions and SendOrder first read the body as
 * Response and treat code 0 as success. Otherwise they copy message into error, or description
 * when message is null.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Resto.Front.Api.WinnersPlugin
{
    public class Winners
    {
        /// <summary>
        /// Returns null when the request failed or the body is empty, with error as Get left it.
        /// For an empty success reply, error stays null. On code 0 the same text is parsed a second
        /// time as CustomerResponse.
        /// </summary>
        internal static CustomerResponse FindCard(string barcode, out string error)
        {
            var response_string = Get("/user/" + barcode, out error);
            if (string.IsNullOrEmpty(response_string))
            {
                return null;
            }
            var response = JsonConvert.DeserializeObject<Response>(response_string);
            if (response.code == 0)
            {
                return JsonConvert.DeserializeObject<CustomerResponse>(response_string);
            }
            else
            {
                error = response.message ?? response.description;
                return null;
            }
        }
        /// <summary>
        /// Serializes request with null members left out and sends it with the given HTTP method
        /// through UploadString. A failure comes back as null plus error text, not as an exception.
        /// </summary>
        static string Send(object request, string method, string path, out string error)
        {

            try
            {
                var body = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                // Trimming on both sides leaves exactly one slash at the join. For example, server
                // "x/api/" and path "/orders" give "x/api/orders".
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                System.Net.WebClient client = new System.Net.WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Authorization", "Token " + Properties.Settings.Default.token);

                // UTF-8 is used both to encode the uploaded body and to decode the response text.
                client.Encoding = UTF8Encoding.UTF8;
                PluginContext.Log.Info(url);
                PluginContext.Log.Info(body);
                var response_string = client.UploadString(url, method, body);
                PluginContext.Log.Info(response_string);

                error = null;
                return response_string;
            }
            catch (System.Net.WebException web_exception)
            {
                // An HTTP error status still carries a response, and its body becomes error so the
                // server's own text reaches the caller. When no response exists, the exception
                // message is used instead.
                var webresponse = web_exception.Response?.GetResponseStream();
                if (webresponse != null)
                {
                    var body_string = new System.IO.StreamReader(webresponse).ReadToEnd();
                    PluginContext.Log.Info(body_string);
                    error = body_string;
                    return null;
                }
                else
                {
                    PluginContext.Log.Error(web_exception.ToString());
                    error = web_exception.Message;
                    return null;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// Same flow as Send, but DownloadString issues a GET with no body.
        /// </summary>
        static string Get(string path, out string error)
        {

            try
            {
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                System.Net.WebClient client = new System.Net.WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Authorization", "Token " + Properties.Settings.Default.token);

                client.Encoding = UTF8Encoding.UTF8;
                PluginContext.Log.Info(url);
                var response_string = client.DownloadString(url);
                PluginContext.Log.Info(response_string);

                error = null;
                return response_string;
            }
            catch (System.Net.WebException web_exception)
            {
                var webresponse = web_exception.Response?.GetResponseStream();
                if (webresponse != null)
                {
                    var body_string = new System.IO.StreamReader(webresponse).ReadToEnd();
                    PluginContext.Log.Info(body_string);
                    error = body_string;
                    return null;
                }
                else
                {
                    PluginContext.Log.Error(web_exception.ToString());
                    error = web_exception.Message;
                    return null;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// POSTs the card number and order to /sales_estimate, with the same code-0 handling as
        /// FindCard.
        /// </summary>
        internal static ActionResponse GetActions(string barcode, WinnersOrder winners_order, out string error)
        {
            var response_string = Send(new { cardNum = barcode, order = winners_order }, "POST","/sales_estimate", out error);
            if (string.IsNullOrEmpty(response_string))
            {
                return null;
            }
            var response = JsonConvert.DeserializeObject<Response>(response_string);
            if (response.code == 0)
            {
                return JsonConvert.DeserializeObject<ActionResponse>(response_string);
            }
            else
            {
                error = response.message ?? response.description;
                return null;
            }
        }
        /// <summary>
        /// POSTs to /orders. The caller judges success only by error, so an empty reply with no
        /// error counts as accepted.
        /// </summary>
        internal static void SendOrder(string barcode, WinnersOrder winners_order,decimal withdraw_amount ,out string error)
        {
            // The anonymous object's property names become the JSON field names: cardNum,
            // withdrawal_amount, order and organization_id.
            var response_string = Send(new { cardNum = barcode, withdrawal_amount = withdraw_amount, order = winners_order ,organization_id= Properties.Settings.Default.organization_id }, "POST", "/orders", out error);

            if (string.IsNullOrEmpty(response_string))
            {
                return ;
            }
            var response = JsonConvert.DeserializeObject<Response>(response_string);
            if (response.code == 0)
            {
                 return ;
            }
            else
            {
                error = response.message ?? response.description;
                return  ;
            }
        }
    }
}

using CORE.RequestAndResponses;
using CORE.Synchronizing;

using Newtonsoft.Json;

using Polly;

using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text;

namespace Quarelix.SyncSide
{
    /// <summary>
    /// Runs scripts on the lab's LIMS web service at ConnectionString: each call is a POST of the user, password
    /// and arguments as JSON, retried on passing faults; a script's rows come back as JSON.
    /// </summary>
    public class StarLimsDataAccess
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly ISyncPolicy<HttpResponseMessage> Retry = Policy
            .Handle<HttpRequestException>()
            .OrResult<HttpResponseMessage>(response => (int)response.StatusCode >= 500)
            .WaitAndRetry(2, attempt => TimeSpan.FromMilliseconds(200 * attempt));

        public string ConnectionString { get; }
        public string User { get; }
        public string Pass { get; }

        public StarLimsDataAccess(string connectionString, string user, string pass)
        {
            ConnectionString = connectionString;
            User = user;
            Pass = pass;
        }

        private string Call(string path, object args)
        {
            var body = JsonConvert.SerializeObject(new { User, Pass, Args = args });
            var response = Retry.Execute(() => Http.Send(new HttpRequestMessage(HttpMethod.Post, ConnectionString.TrimEnd('/') + "/" + path)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            }));
            var text = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The LIMS answered {(int)response.StatusCode}: {text}");
            return text;
        }

        /// <summary>A failure of the call becomes a failed response with its reason instead of a throw.</summary>
        private MessageResponse Respond(string path, object args)
        {
            try
            {
                return MessageResponse.IsSuccessful(JsonConvert.DeserializeObject<string>(Call(path, args)));
            }
            catch (Exception ex)
            {
                return MessageResponse.Failure(ex.GetInnerException().Message);
            }
        }

        public DataTable GetDataTableScript(string script, List<object> args) => JsonConvert.DeserializeObject<DataTable>(Call("script/" + script, args));

        public object GetNextHotStamp() => JsonConvert.DeserializeObject<DateTime>(Call("hotstamp", null));

        public void InformLabPersonal(SynchronizeProcessInfo info) => Call("inform", info);

        public MessageResponse IsOnline() => Respond("online", null);

        public string GetReport(string starDoc) => JsonConvert.DeserializeObject<string>(Call("report", starDoc));

        /// <summary>The response's message is the folder number that the LIMS gave the new order.</summary>
        public MessageResponse SubmitNewOrder(Dictionary<string, object> order) => Respond("order", order);

        public MessageResponse ModifyRecords(string repoName, Dictionary<string, object> model) => Respond("modify/" + repoName, model);
    }
}

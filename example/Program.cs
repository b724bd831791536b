using System;
using System.Data;
using System.Linq;

using CORE;
using CORE.Synchronizing;

using Newtonsoft.Json;

using PnP.SyncSide;

namespace Quarelix.SyncSide.Example
{
    /// <summary>
    /// Does the host's part: sets the plug-in up, then calls the IClientAccess member named by the first
    /// argument with the others as its parameters (numbers, strings, or JSON for an order, model or notice)
    /// and prints what came back as JSON.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var synchronizer = new DataSynchronizer();
            synchronizer.Setup(new ClientSynchronizerSetup
            {
                AppId = "example",
                Settings = new SynchronizerSettings(),
                CoreConnection = new CoreConnectionV8(),
                Logger = new HostLogger()
            });
            var access = synchronizer.DataAccess;
            object result;
            var property = typeof(IClientAccess).GetProperty(args[0]);
            if (property != null)
                result = property.GetValue(access);
            else
            {
                var method = typeof(IClientAccess).GetMethod(args[0]) ?? throw new ArgumentException("No such member: " + args[0]);
                var parameters = method.GetParameters().Select((p, i) => i + 1 >= args.Length ? null
                    : p.ParameterType == typeof(string) || p.ParameterType == typeof(object) ? args[i + 1]
                    : JsonConvert.DeserializeObject(args[i + 1], p.ParameterType)).ToArray();
                result = method.Invoke(access, parameters);
            }
            if (result is DataRow row)
                result = row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]);
            if (result is TimeZoneInfo zone)
                result = zone.Id;
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
        }
    }
}

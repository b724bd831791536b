// Stands in for the synchronisation host's and platform's library: only the types and members that the
// plug-in calls or overrides. FileStorage really reads and writes JSON; CoreConnectionV8 is a plain stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CORE;
using CORE.Interfaces;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using Newtonsoft.Json;

namespace CORE
{
    public class TestOrderInfo { }

    public class PatientInfo
    {
        public bool NeedsReSynced { get; set; }
    }

    /// <summary>The platform connection; only the plug-in's never-called maintenance methods use it.</summary>
    public class CoreConnectionV8
    {
        public QueryResult Query(QueryFilterInfo filter) => throw new NotSupportedException("No platform in this stand-in.");
        public QueryResult Query(string resourceName, List<QueryFieldFilterInfo> filters) => throw new NotSupportedException("No platform in this stand-in.");
        public void Upsert(string resourceName, object record, bool notify) => throw new NotSupportedException("No platform in this stand-in.");
    }
}

namespace CORE.Interfaces
{
    public interface ILogger { }
}

namespace CORE.Repositories
{
    public class QueryFieldFilterInfo
    {
        public string Field { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }

        public static QueryFieldFilterInfo IsNotNull(string field) => new QueryFieldFilterInfo { Field = field, Operator = "IsNotNull" };
        public static QueryFieldFilterInfo EqualsValue(string field, object value) => new QueryFieldFilterInfo { Field = field, Operator = "Equals", Value = value };
    }

    public class QueryFilterInfo
    {
        public int NumberPerPage { get; set; }
        public int PageNumber { get; set; }
        public bool UseFacilityAccess { get; set; }
        public bool UseHotDate { get; set; }
        public string ResourceName { get; set; }
        public List<QueryFieldFilterInfo> Filters { get; } = new List<QueryFieldFilterInfo>();
    }

    public class QueryResult
    {
        public List<object> Data { get; } = new List<object>();
    }
}

namespace CORE.RequestAndResponses
{
    public class MessageResponse
    {
        public bool Successful { get; set; }
        public string Message { get; set; }

        public static MessageResponse IsSuccessful(string message = null) => new MessageResponse { Successful = true, Message = message };
        public static MessageResponse Failure(string reason) => new MessageResponse { Successful = false, Message = reason };
    }
}

namespace CORE.Synchronizing
{
    public class SynchronizerSettings { }

    /// <summary>What the host tells the lab's staff about a synchronisation run.</summary>
    public class SynchronizeProcessInfo
    {
        public string Message { get; set; }
    }
}

namespace CORE.Support
{
    public static class FileStorage
    {
        public static T LoadFromFile<T>(string path) => JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        public static void DumpToFile(string path, object value) => File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
    }
}

namespace PnP.SyncSide
{
    public class HostLogger : ILogger { }

    public class ClientSynchronizerSetup
    {
        public string AppId { get; set; }
        public SynchronizerSettings Settings { get; set; }
        public CoreConnectionV8 CoreConnection { get; set; }
        public ILogger Logger { get; set; }
    }

    public abstract class DataSynchronizer
    {
        public abstract string SupportEmailAddress { get; }
        public abstract IClientAccess DataAccess { get; }
        public virtual void Setup(ClientSynchronizerSetup setupInfo) { }
    }

    /// <summary>What a client plug-in offers the host.</summary>
    public interface IClientAccess
    {
        TimeZoneInfo TimeZone { get; }
        string ModelKey { get; }
        bool MustHaveContact { get; }
        bool SyncAllPatients { get; }
        bool CanProcessRecord(DataRow row, TestOrderInfo item);
        object GetNextHotStamp();
        void InformLabPersonal(SynchronizeProcessInfo info);
        MessageResponse IsOnline();
        DataTable GetUpdatesFor(string tableName, string uniqueKeyField, object hotStamp, int pageNumber);
        void CleanUpIfNeeded();
        void SetArchiveJournalRecord(string journalKey);
        void SetProcessingJournalRecord(string journalKey);
        DataRow GetFacilityInfo(string uniqueKey);
        DataTable GetActiveFacilities(int pageNumber);
        DataTable GetTestsForOrder(string folderNo);
        DataRow GetTestInfo(string clientUniqueKey);
        DataTable GetAllTests(int pageNumber);
        DataTable GetUpdatesForTest(object hotStamp, int pageNumber);
        DataRow GetContactInfo(string clientUniqueKey);
        DataTable GetContactsForFacility(string rasClientID, int page);
        DataTable GetContactsForTestOrder(string folderNo);
        DataTable GetPatientsForFacility(string rasClientId, int pageNumber);
        DataTable GetPatientInsurance(string patientId);
        DataRow GetPatientInfo(string patientId);
        MessageResponse BeforeUpdateToTestOrder(string clientKey);
        DataTable GetTestsForTestOrder(string folderNo);
        DataTable GetTestOrdersForFacility(string rasClientId, int pageNumber);
        DataRow GetTestOrder(string clientUniqueKey);
        DataRow GetReportInfo(string clientUniqueKey);
        DataTable GetReportsForTestOrder(string folderNo);
        string GetReport(string starDoc);
        DataTable GetStaticDataFor(string category);
        DataRow GetStaticDataInfo(string clientUniqueKey);
        MessageResponse SubmitNewOrder(Dictionary<string, object> slimOrder, Dictionary<string, object> fullOrder);
        MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel, Dictionary<string, object> fullModel);
    }
}

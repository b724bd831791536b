/*
 * Connects the sync framework to a StarLims data source. AppSettings holds connection and
 * behaviour settings, loaded lazily from a JSON settings file. Common keeps process-wide static
 * state: the settings, lazily created data-access objects, the core connection, the sync settings
 * and the logger. DataSynchronizer.Setup fills that state in before the base setup runs.
 * ClientAccess implements IClientAccess by sending a named script with positional arguments
 * through StarLimsDataAccess and shaping each result into a table or a single row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using CORE;
using CORE.Interfaces;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using CORE.Support;

using PnP;
using PnP.SyncSide;

namespace Quarelix.SyncSide
{
    /// <summary>
    /// Serialized to and from the settings file. When that file is missing, an instance with every
    /// property at its default is written out.
    /// </summary>
    public class AppSettings
    {
        public string ConnectionString { get; set; }
        public string User { get; set; }
        public string Pass { get; set; }
        public string SupportEmailAddress { get; set; }

        public bool JournalizeUpdates { get; set; } = false;

    }

    /// <summary>
    /// Single-record lookups return the first row, or null when the script gives null or no rows.
    /// List lookups handle a null result in three ways: some turn it into an empty DataTable, some
    /// return null, and GetUpdatesForTest and GetReportsForTestOrder pass the result through
    /// unchecked.
    /// </summary>
    public class ClientAccess : IClientAccess
    {
        /// <summary>
        /// Reads Common.Settings, so the first access loads the settings file.
        /// </summary>
        private AppSettings Settings => Common.Settings;
        private StarLimsDataAccess DataAccess { get; }

        

        public ClientAccess()
        {
            // Builds its own StarLimsDataAccess, separate from Common.DataAccess. The credentials
            // are read once here, so later changes to the settings do not reach this instance.
            DataAccess = new StarLimsDataAccess(Settings.ConnectionString, Settings.User, Settings.Pass);
        }

        /// <summary>
        /// Looks up the zone on every access. FindSystemTimeZoneById throws
        /// TimeZoneNotFoundException if the system does not know this id.
        /// </summary>
        public TimeZoneInfo TimeZone => TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");

        public string ModelKey => "8eed5bee-ebf6-42eb-82c9-25a409601891";

        public bool MustHaveContact => true;


        public bool SyncAllPatients => false;

        public bool CanProcessRecord(System.Data.DataRow row, TestOrderInfo item)
        {
            return true;
        }
        public object GetNextHotStamp()
        {
            return DataAccess.GetNextHotStamp();
        }

        public void InformLabPersonal(SynchronizeProcessInfo info)
        {
            DataAccess.InformLabPersonal(info);
        }

        public MessageResponse IsOnline()
        {
            return DataAccess.IsOnline();
        }

        /// <summary>
        /// Packs all four parameters into one JSON object string, sent as the script's only
        /// argument. For example, table "X", key "K", hot stamp 5 and page 2 become
        /// {"tableName":"X","uniqueKeyField":"K","hotStamp":5,"page":2}.
        /// </summary>
        public System.Data.DataTable GetUpdatesFor(string tableName, string uniqueKeyField, object hotStamp, int pageNumber)
        {


            var json = new Dictionary<string, object>
            {
                {"tableName", tableName },
                {"uniqueKeyField", uniqueKeyField },
                {"hotStamp", hotStamp },
                {"page", pageNumber }
            };
            // JObject.FromObject serializes the dictionary's entries as JSON properties.
            // ToString() gives the indented JSON text.
            var result = DataAccess.GetDataTableScript("GetUpdateFor", new List<object>() { Newtonsoft.Json.Linq.JObject.FromObject(json).ToString() });
            // A null result becomes an empty table, so callers can iterate Rows without a null
            // check.
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public void CleanUpIfNeeded()
        {
            
        }

        public void SetArchiveJournalRecord(string journalKey)
        {
            
        }

        public void SetProcessingJournalRecord(string journalKey)
        {
            
        }


        public System.Data.DataRow GetFacilityInfo(string uniqueKey)
        {
            // The key is passed as the script's single positional argument. Missing and empty
            // results both give null.
            var result = DataAccess.GetDataTableScript("GetFacility", new List<object>() { uniqueKey });
            if (result == null) return null;
            if (result.Rows.Count == 0) return null;
            return result.Rows[0];
        }

        public System.Data.DataTable GetActiveFacilities(int pageNumber)
        {
            // Unlike GetUpdatesFor, a null script result reaches the caller as null, not as an
            // empty table.
            var result = DataAccess.GetDataTableScript("GetActiveFacilities", new List<object>() { pageNumber });
            if (result == null) return null;
            return result;
        }

        public System.Data.DataTable GetTestsForOrder(string folderNo)
        {

            var result = DataAccess.GetDataTableScript("GetTestsForOrder", new List<object>() { folderNo });
            if (result == null) return null;
            return result;
        }

        public System.Data.DataRow GetTestInfo(string clientUniqueKey)
        {
            var result = DataAccess.GetDataTableScript("GetTestInfo", new List<object>() { clientUniqueKey });
            if (result == null) return null;
            if (result.Rows.Count == 0) return null;
            return result.Rows[0];
        }

        public System.Data.DataTable GetAllTests(int pageNumber)
        {
            var result = DataAccess.GetDataTableScript("GetAllTests", new List<object>() { pageNumber});
            if (result == null) return null;
            return result;
        }
        /// <summary>
        /// Uses the same JSON packing as GetUpdatesFor but with only the hot stamp and page. The
        /// script result is returned without a null check.
        /// </summary>
        public System.Data.DataTable GetUpdatesForTest(object hotStamp, int pageNumber)
        {
            var json = new Dictionary<string, object>
            {
                {"hotStamp", hotStamp },
                {"page", pageNumber }
            };
            return DataAccess.GetDataTableScript("GetUpdatesForTest", new List<object>() { Newtonsoft.Json.Linq.JObject.FromObject(json).ToString() });
        }

        public System.Data.DataRow GetContactInfo(string clientUniqueKey)
        {
            var result = DataAccess.GetDataTableScript("GetContactInfo", new List<object>() { clientUniqueKey });
            if (result == null) return null;
            if (result.Rows.Count == 0) return null;
            return result.Rows[0];
        }

        public System.Data.DataTable GetContactsForFacility(string rasClientID, int page)
        {
            // The script receives the client id first and the page number second; order matters
            // because arguments are positional.
            var result = DataAccess.GetDataTableScript("GetContactsForFacility", new List<object>() { rasClientID, page });
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public System.Data.DataTable GetContactsForTestOrder(string folderNo)
        {
            var result = DataAccess.GetDataTableScript("GetContactsForTestOrder", new List<object>() { folderNo });
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public System.Data.DataTable GetPatientsForFacility(string rasClientId, int pageNumber)
        {
            var result = DataAccess.GetDataTableScript("GetPatientsForFacility", new List<object>() { rasClientId, pageNumber });
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public System.Data.DataTable GetPatientInsurance(string patientId)
        {
            var result = DataAccess.GetDataTableScript("GetPatientInsurance", new List<object>() { patientId });
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public System.Data.DataRow GetPatientInfo(string patientId)
        {
            var result = DataAccess.GetDataTableScript("GetPatientInfo", new List<object>() { patientId });
            if (result == null) return null;
            if (result.Rows.Count == 0) return null;
            return result.Rows[0];
        }

        /// <summary>
        /// Always reports success without contacting the data source.
        /// </summary>
        public MessageResponse BeforeUpdateToTestOrder(string clientKey)
        {
            return MessageResponse.IsSuccessful();
        }

        public System.Data.DataTable GetTestsForTestOrder(string folderNo)
        {
            var result = DataAccess.GetDataTableScript("GetTestsForTestOrder", new List<object>() { folderNo });
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public System.Data.DataTable GetTestOrdersForFacility(string rasClientId, int pageNumber)
        {
            var result = DataAccess.GetDataTableScript("GetTestOrdersForFacility", new List<object>() { rasClientId, pageNumber });
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public System.Data.DataRow GetTestOrder(string clientUniqueKey)
        {
            var result = DataAccess.GetDataTableScript("GetTestOrderInfo", new List<object>() { clientUniqueKey });
            if (result == null) return null;
            if (result.Rows.Count == 0) return null;
            return result.Rows[0];
        }

        public System.Data.DataRow GetReportInfo(string clientUniqueKey)
        {
            var result = DataAccess.GetDataTableScript("GetReportInfo", new List<object>() { clientUniqueKey });
            if (result == null) return null;
            if (result.Rows.Count == 0) return null;
            return result.Rows[0];
        }

        public System.Data.DataTable GetReportsForTestOrder(string folderNo)
        {
            // The script result is returned as-is and may be null.
            return DataAccess.GetDataTableScript("GetReportsForTestOrder", new List<object>() { folderNo});
        }

        /// <summary>
        /// Delegates to the data-access layer's report retrieval, passing the document key as
        /// given.
        /// </summary>
        public string GetReport(string starDoc)
        {
            return DataAccess.GetReport(starDoc);
        }

        public System.Data.DataTable GetStaticDataFor(string category)
        {
            var result = DataAccess.GetDataTableScript("GetStaticDataFor", new List<object>() {category});
            if (result == null) return new System.Data.DataTable();
            return result;
        }

        public System.Data.DataRow GetStaticDataInfo(string clientUniqueKey)
        {
            var result = DataAccess.GetDataTableScript("GetStaticDataInfo", new List<object>() { clientUniqueKey });
            if (result == null) return null;
            if (result.Rows.Count == 0) return null;
            return result.Rows[0];
        }

        /// <summary>
        /// Only slimOrder is forwarded to StarLims; fullOrder is not passed on.
        /// </summary>
        public MessageResponse SubmitNewOrder(Dictionary<string, object> slimOrder, Dictionary<string, object> fullOrder)
        {
            return DataAccess.SubmitNewOrder(slimOrder);
        }

        public MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel, Dictionary<string, object> fullModel)
        {
            // As with SubmitNewOrder, only the slim model goes to the data-access layer, together
            // with the repository name.
            return DataAccess.ModifyRecords(repoName, slimModel);
        }
    }

    /// <summary>
    /// Static holder for state shared by the whole process. Core, SyncSettings, Logger and ClientId
    /// stay null until DataSynchronizer.Setup assigns them.
    /// </summary>
    public class Common
    {
        private static AppSettings _settings = null;
        private const string SettingsFileName = "Quarelix.Settings.Json";
        private static StarLimsDataAccess _dataAccess;
        private static PnP.SyncSide.IClientAccess _clientAccess;

        /// <summary>
        /// Created on first access from the current Settings; the same instance is reused after
        /// that.
        /// </summary>
        internal static StarLimsDataAccess DataAccess
        {
            get
            {
                if (_dataAccess == null)
                    _dataAccess = new StarLimsDataAccess(Settings.ConnectionString, Settings.User, Settings.Pass);
                return _dataAccess;
            }
        }
        
        /// <summary>
        /// Created on first access. Its constructor reads Settings, so this can also trigger the
        /// first load of the settings file.
        /// </summary>
        public static IClientAccess ClientAccess { get
            {
                if (_clientAccess == null)
                    _clientAccess = new ClientAccess();
                return _clientAccess;
            } }

        public static CoreConnectionV8 Core { get; set; }


        public static SynchronizerSettings SyncSettings { get; set; }
        public static ILogger Logger { get; set; }

        public static string ClientId { get; set; }

        /// <summary>
        /// Loads the file on first access only. Later reads return the cached instance, including
        /// any changes made to it in memory.
        /// </summary>
        public static AppSettings Settings
        {
            get
            {
                if(_settings == null)
                    _settings = LoadSettings();
                return _settings;
            }
        }

        public static string AppPath
        {
            get
            {
                // CodeBase is a URI; its local path gives the folder on every OS.
                var exePath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                // Removes a leftover "file:\" prefix, which is 6 characters, if the path still
                // carries it.
                if(exePath.StartsWith(@"file:\"))
                    exePath = exePath.Substring(6);
                return exePath;
            }
        }

        /// <summary>
        /// Reads from the AppDomain base directory. If the file is absent, it writes a default
        /// AppSettings there and returns it, so ConnectionString, User and Pass are null until the
        /// file is filled in.
        /// </summary>
        private static AppSettings LoadSettings()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            var result = new AppSettings();
            if (File.Exists(path))
            {
                result = FileStorage.LoadFromFile<AppSettings>(path);
            }
            else
            {

                FileStorage.DumpToFile(path, result);
            }
            return result;
        }
        
        /// <summary>
        /// Writes the current Settings, loading them first if needed, to the settings file under
        /// AppPath, overwriting it.
        /// </summary>
        public static void SaveSettings()
        {
            var path = Path.Combine(AppPath, SettingsFileName);
            FileStorage.DumpToFile(path, Settings);
        }
    }

    /// <summary>
    /// Gives the base synchronizer its support address and data access, both taken from Common.
    /// </summary>
    public class DataSynchronizer : PnP.SyncSide.DataSynchronizer
    {
        public override string SupportEmailAddress => Common.Settings.SupportEmailAddress;
        public override IClientAccess DataAccess => Common.ClientAccess;

        public override void Setup(ClientSynchronizerSetup setupInfo)
        {
            // Common is filled before base.Setup runs, so any Common access during the base setup
            // already sees these values.
            Common.ClientId = setupInfo.AppId;
            Common.SyncSettings = setupInfo.Settings;
            Common.Core = setupInfo.CoreConnection;
            Common.Logger = setupInfo.Logger;
            
            base.Setup(setupInfo);
        }

        /// <summary>
        /// Queries TestOrder records through the core connection, 300 per page starting at page 1,
        /// with facility access and hot-date filtering turned off. Each returned JSON object is
        /// converted to a TestOrderInfo.
        /// </summary>
        private void RepassToStarLims()
        {
            var filter = new CORE.Repositories.QueryFilterInfo();
            filter.NumberPerPage = 300;
            filter.PageNumber = 1;
            filter.UseFacilityAccess = false;
            filter.UseHotDate = false;
            filter.ResourceName = "TestOrder";
            // Limits the query to records whose Key is not null.
            filter.Filters.Add(CORE.Repositories.QueryFieldFilterInfo.IsNotNull("Key"));

            while (true)
            {
                var result = Common.Core.Query(filter);
                foreach( var item in result.Data)
                {
                    var info = ((Newtonsoft.Json.Linq.JObject)item).ToObject<TestOrderInfo>();
                }
            }
        }


        /// <summary>
        /// Queries Patient records with the same paging and filters as RepassToStarLims. It
        /// converts each one to PatientInfo and sets NeedsReSynced on that object.
        /// </summary>
        private void SendbackPatients()
        {
            var filter = new CORE.Repositories.QueryFilterInfo();
            filter.NumberPerPage = 300;
            filter.PageNumber = 1;
            filter.UseFacilityAccess = false;
            filter.UseHotDate = false;
            filter.ResourceName = "Patient";
            filter.Filters.Add(CORE.Repositories.QueryFieldFilterInfo.IsNotNull("Key"));

            while (true)
            {
                var result = Common.Core.Query(filter);
                foreach (var item in result.Data)
                {
                    var info = ((Newtonsoft.Json.Linq.JObject)item).ToObject<PatientInfo>();
                    info.NeedsReSynced = true;
                }
            }
        }

        private void FixIt()
        {
            // Matches only the TestOrder whose Key equals this fixed value.
            var filter = CORE.Repositories.QueryFieldFilterInfo.EqualsValue("Key", "OIDTN2200000089");

            QueryResult result = Common.Core.Query("TestOrder", new List<CORE.Repositories.QueryFieldFilterInfo>() { filter });

            foreach (var item in result.Data)
            {
                var info = ((Newtonsoft.Json.Linq.JObject)item).ToObject<TestOrderInfo>();
                // Writes each matched order back unchanged through Upsert, passing false as the
                // third argument.
                Common.Core.Upsert("TestOrder", info, false);
            }
        }
    }
}

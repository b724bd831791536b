/*
 * Drives every member of the plug-in's IClientAccess against the LimsServer that TestHost starts,
 * with pages of two rows read from lims-data.json. Each test names the rows that it expects from
 * that file. All tests share one server for the whole run, and some of them change its tables (a
 * new order, a patient's last name), so each expectation relies on no other test touching the same
 * rows. They also rely on TestHost turning off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using CORE.Synchronizing;

using Lims;

using PnP.SyncSide;

using Xunit;

using static Quarelix.SyncSide.Tests.TestHost;

namespace Quarelix.SyncSide.Tests
{
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts with the settings file
        /// written again and Common reset by SetUp.
        /// </summary>
        private readonly IClientAccess access = SetUp().DataAccess;

        [Fact]
        public void Settings_FirstReadWritesDefaults_FilledFileLoads_SaveIsReadAgain()
        {
            // With no settings file, the first read of Common.Settings gives a null connection
            // string and leaves a file behind.
            File.Delete(SettingsPath);
            Restart();
            Assert.Null(Common.Settings.ConnectionString);
            Assert.True(File.Exists(SettingsPath));

            // SetUp writes a filled file, so the loaded settings carry the server's Url. The saved
            // address must survive Restart, which shows that SaveSettings writes to the path that
            // loading reads.
            SetUp();
            Assert.Equal(Url, Common.Settings.ConnectionString);
            Common.Settings.SupportEmailAddress = "saved@lab.test";
            Common.SaveSettings();
            Restart();
            Assert.Equal("saved@lab.test", Common.Settings.SupportEmailAddress);
        }

        [Fact]
        public void Setup_FillsCommon_AndTheSharedAccessGivesItsFixedAnswers()
        {
            var synchronizer = SetUp();
            Assert.Equal("test-app", Common.ClientId);
            Assert.Same(Setup.Settings, Common.SyncSettings);
            Assert.Same(Setup.CoreConnection, Common.Core);
            Assert.Same(Setup.Logger, Common.Logger);
            Assert.Equal("support@lab.test", synchronizer.SupportEmailAddress);
            Assert.Same(Common.ClientAccess, synchronizer.DataAccess);
            // These answers come from the plug-in itself, not from the LIMS.
            Assert.Equal(TimeSpan.FromHours(-6), access.TimeZone.BaseUtcOffset);
            Assert.Equal("8eed5bee-ebf6-42eb-82c9-25a409601891", access.ModelKey);
            Assert.True(access.MustHaveContact);
            Assert.False(access.SyncAllPatients);
            Assert.True(access.CanProcessRecord(null, null));
            Assert.True(access.BeforeUpdateToTestOrder("26000101").Successful);
        }

        [Fact]
        public void Status_OnlineAndTheLimsClock()
        {
            Assert.True(access.IsOnline().Successful);
            // The LIMS answers "hotstamp" with its own DateTime.Now, so one minute either side is
            // enough on loopback.
            Assert.InRange((DateTime)access.GetNextHotStamp(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public async Task Status_RefusedUserOrStoppedLims_IsAFailureWithItsReason()
        {
            // The password is changed first and a new ClientAccess is built after it. LimsServer
            // answers a wrong password with 401 and the text "user or password refused", and
            // IsOnline reports that as a failure instead of throwing.
            Common.Settings.Pass = "wrong";
            var refused = new ClientAccess().IsOnline();
            Assert.False(refused.Successful);
            Assert.Contains("refused", refused.Message);

            // A second server gets a free port and is then stopped, so the connection to its
            // address is refused. The message checked is that of the innermost exception, which is
            // the one Respond reports.
            var stopped = Start();
            Common.Settings.Pass = "lab-pass";
            Common.Settings.ConnectionString = stopped.Urls.First();
            await stopped.StopAsync();
            var down = new ClientAccess().IsOnline();
            Assert.False(down.Successful);
            Assert.Contains("refused", down.Message);
        }

        [Fact]
        public void Updates_RowsChangedAfterTheStamp_PageByPage()
        {
            // LimsServer keeps the rows changed after the stamp, orders them by ChangedAt and then
            // by key, and skips (page − 1) × 2 of them. Page 1 holds the two facilities changed
            // after noon, and page 2 is empty.
            var stamp = new DateTime(2026, 1, 5, 12, 0, 0);
            Assert.Equal(new[] { "RC200", "RC300" }, Column(access.GetUpdatesFor("Facility", "rasClientId", stamp, 1), "rasClientId"));
            Assert.Empty(access.GetUpdatesFor("Facility", "rasClientId", stamp, 2).Rows);
            Assert.Equal(new[] { "OT2" }, Column(access.GetUpdatesForTest(new DateTime(2026, 3, 1, 18, 0, 0), 1), "orderTestId"));
        }

        [Fact]
        public void Facilities_ActiveOnesPaged_AndOneByKey()
        {
            // Only facilities whose active field is true count. Two of them fill page 1, so page 2
            // is empty.
            Assert.Equal(new[] { "RC100", "RC300" }, Column(access.GetActiveFacilities(1), "rasClientId"));
            Assert.Empty(access.GetActiveFacilities(2).Rows);
            Assert.Equal("Old Mill Practice", access.GetFacilityInfo("RC200")["name"]);
        }

        [Fact]
        public void Contacts_OfAFacility_OfATestOrder_AndOneByKey()
        {
            Assert.Equal(new[] { "C1", "C2" }, Column(access.GetContactsForFacility("RC100", 1), "contactId"));
            Assert.Equal(new[] { "C1" }, Column(access.GetContactsForTestOrder("26000101"), "contactId"));
            Assert.Equal("Dr. Cy Hale", access.GetContactInfo("C3")["name"]);
        }

        [Fact]
        public void Patients_OfAFacility_OneByKey_AndTheirInsurance()
        {
            Assert.Equal(new[] { "P1", "P2" }, Column(access.GetPatientsForFacility("RC100", 1), "patientId"));
            Assert.Equal("Park", access.GetPatientInfo("P2")["lastName"]);
            Assert.Equal(new[] { "Acme Health" }, Column(access.GetPatientInsurance("P1"), "carrier"));
        }

        [Fact]
        public void TestCatalogue_Paged_OneByKey_AndAnOrdersTests()
        {
            // With two rows to a page and the tests in file order, page 2 holds only the third
            // test.
            Assert.Equal(new[] { "GLU", "CBC" }, Column(access.GetAllTests(1), "testCode"));
            Assert.Equal(new[] { "TSH" }, Column(access.GetAllTests(2), "testCode"));
            Assert.Equal("Complete blood count", access.GetTestInfo("CBC")["name"]);
            Assert.Equal(new[] { "GLU", "TSH" }, Column(access.GetTestsForOrder("26000101"), "testCode"));
        }

        [Fact]
        public void TestOrders_OfAFacility_OneByKey_AndItsTests()
        {
            Assert.Equal(new[] { "26000101" }, Column(access.GetTestOrdersForFacility("RC100", 1), "folderNo"));
            Assert.Equal("P1", access.GetTestOrder("26000101")["patientId"]);
            Assert.Equal(new[] { "OT1", "OT2" }, Column(access.GetTestsForTestOrder("26000101"), "orderTestId"));
        }

        [Fact]
        public void Reports_OfATestOrder_OneByKey_AndTheDocument()
        {
            Assert.Equal(new[] { "DOC1" }, Column(access.GetReportsForTestOrder("26000101"), "starDoc"));
            Assert.Equal("Final report", access.GetReportInfo("DOC1")["name"]);
            Assert.StartsWith("Glucose 98 mg/dL", access.GetReport("DOC1"));
        }

        [Fact]
        public void StaticData_OfACategory_AndOneByKey()
        {
            Assert.Equal(new[] { "SPEC-SER", "SPEC-WB" }, Column(access.GetStaticDataFor("Specimen"), "code"));
            Assert.Equal("Stat", access.GetStaticDataInfo("PRIO-STAT")["description"]);
        }

        [Fact]
        public void UnknownKeys_GiveNull()
        {
            // LimsServer gives an empty array for a key with no row, and the plug-in is expected
            // to turn that into a null row. For a report document, the LIMS answers with a JSON
            // null.
            Assert.Null(access.GetFacilityInfo("none"));
            Assert.Null(access.GetContactInfo("none"));
            Assert.Null(access.GetPatientInfo("none"));
            Assert.Null(access.GetTestInfo("none"));
            Assert.Null(access.GetTestOrder("none"));
            Assert.Null(access.GetReportInfo("none"));
            Assert.Null(access.GetReport("none"));
            Assert.Null(access.GetStaticDataInfo("none"));
        }

        [Fact]
        public void NewOrder_IsFoundAgainUnderTheFolderNumberTheLimsGave()
        {
            var slim = new Dictionary<string, object> { { "rasClientId", "RC300" }, { "patientId", "P2" }, { "contactId", "C3" } };
            var answer = access.SubmitNewOrder(slim, new Dictionary<string, object>());
            Assert.True(answer.Successful);
            Assert.Equal("RC300", access.GetTestOrder(answer.Message)["rasClientId"]);
            Assert.Equal(new[] { answer.Message }, Column(access.GetTestOrdersForFacility("RC300", 1), "folderNo"));
        }

        [Fact]
        public void Changes_ShowInTheRecord_AndInTheUpdatesAfterAStampTakenBefore()
        {
            // The stamp comes from the LIMS clock before the change, and modify sets the row's
            // ChangedAt to a later DateTime.Now. That is why P1 shows among the updates after the
            // stamp.
            var stamp = access.GetNextHotStamp();
            var model = new Dictionary<string, object> { { "patientId", "P1" }, { "lastName", "Stone-Ray" } };
            Assert.True(access.ModifyRecords("Patient", model, model).Successful);
            Assert.Equal("Stone-Ray", access.GetPatientInfo("P1")["lastName"]);
            Assert.Equal(new[] { "P1" }, Column(access.GetUpdatesFor("Patient", "patientId", stamp, 1), "patientId"));

            // LimsServer finds no Patient with this key and answers 404, which Respond turns into
            // a failed response.
            var unknown = access.ModifyRecords("Patient", new Dictionary<string, object> { { "patientId", "none" } }, null);
            Assert.False(unknown.Successful);
        }

        [Fact]
        public void LabNotice_IsHandedToTheLims()
        {
            access.InformLabPersonal(new SynchronizeProcessInfo { Message = "Sync finished with 2 errors" });
            // Notices is a static list on the server. Because tests run one at a time, its last
            // entry is this test's notice.
            Assert.Equal("Sync finished with 2 errors", (string)LimsServer.Notices.Last()["Message"]);
        }
    }
}

/*
 * Integration tests for creating and editing framework templates as the "admin", "employer" and
 * "other" users, each checked through the redirected URL, the returned page and direct SQL. Create
 * submits the create form and finds the new template by name, returning Guid.Empty when nothing
 * was saved. Edit posts the edit form with the chosen button in btn1, so one helper drives saving,
 * publishing, versioning, archiving and the navigation buttons. Several tests reuse one field
 * dictionary across successive edits, so each step builds on the fields left by the last.
 */
using System;
using System.Collections.Generic;
using SYNEMEX.Data;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using Xunit;

namespace FrameworkManager.Tests
{
    /// <summary>
    /// Shares the xUnit "App" collection fixture, so these tests never run in parallel with others
    /// in the collection.
    /// </summary>
    [Collection("App")]
    public class CreateEditTests
    {
        private const string HeadOffice = "10000000-0000-0000-0000-000000000001";
        private const string NorthBranch = "10000000-0000-0000-0000-000000000002";
        private const string OtherCompany = "10000000-0000-0000-0000-000000000003";
        private readonly App _app;

        public CreateEditTests(App app)
        {
            _app = app;
        }

        private Guid Create(Client client, string name, string organisation = HeadOffice)
        {
            client.Post("/Create/Index", new Dictionary<string, string>
            {
                { "Name", name }, { "Description", name + " description" }, { "Organisation", organisation },
                { "Availability", "2026-01-01" }, { "ExpiryDate", "2099-12-31" }, { "LevelOrderBy", "Position" },
                { "Master", "true" }, { "MetaLabel1", "Sector" }, { "MetaValue1", "Rail" }
            });
            // The name is bound to the @id parameter. A refused create leaves no row, so the
            // result is null.
            var id = _app.Scalar("SELECT Id FROM FrameworkTemplates WHERE Name = @id", name);
            return id == null ? Guid.Empty : (Guid)id;
        }

        private string Edit(Client client, Guid id, string button, Dictionary<string, string> fields = null)
        {
            // Copies the caller's fields before adding btn1, so the caller's dictionary is not
            // changed. If the fields already contain "btn1", the initializer's Add throws
            // ArgumentException.
            var all = new Dictionary<string, string>(fields ?? new Dictionary<string, string>()) { { "btn1", button } };
            return client.Post("/Edit/Index/" + id, all);
        }

        private static Dictionary<string, string> Details(string name, string organisation = HeadOffice)
        {
            // Holds the fields a Save always needs. Callers add dates and flags to it.
            return new Dictionary<string, string> { { "Name", name }, { "Description", "Details" }, { "Organisations", organisation } };
        }

        private object Status(Guid id)
        {
            // Returns the stored status as an int, to be compared with the casted FrameworkStatus
            // values.
            return _app.Scalar("SELECT Status FROM FrameworkTemplates WHERE Id = @id", id);
        }

        [Fact]
        public void AdminCreatesFrameworkWithRootOwnershipEvidenceAndVersionThenGoesToFrameworkSelect()
        {
            using (var admin = new Client(_app, "admin"))
            {
                var id = Create(admin, "Track maintenance");

                Assert.NotEqual(Guid.Empty, id);
                Assert.StartsWith("/FrameworkSelect/Index/" + id, admin.LastUrl);
                Assert.Equal((int)FrameworkTemplate.FrameworkStatus.Draft, Status(id));
                Assert.Equal((int)FrameworkTemplate.OrderBy.Position, _app.Scalar("SELECT LevelOrderBy FROM FrameworkTemplates WHERE Id = @id", id));
                // The root competency is the one whose ParentId equals the framework's own id.
                Assert.Equal(1L, _app.Scalar("SELECT COUNT(*) FROM Competencies WHERE ParentId = @id AND Framework = @id", id));
                Assert.Equal(1L, _app.Scalar("SELECT COUNT(*) FROM OrganisationFrameworks WHERE FrameworkId = @id AND OrganisationId = @p1", id, new Guid(HeadOffice)));
                Assert.Equal(2L, _app.Scalar("SELECT COUNT(*) FROM EvidenceItems WHERE SecondaryObjectId = @id", id));
                // The first version row points at the framework itself as its source.
                Assert.Equal(1, _app.Scalar("SELECT Version FROM Versionings WHERE ObjectId = @id AND SourceObjectId = @id", id));
                Assert.Contains("Track maintenance", admin.Get("/Index/Index?searchString=Track+maintenance"));
            }
        }

        [Fact]
        public void CreateWithAvailabilityAfterExpiryComesBackWithTheDateMessageAndSavesNothing()
        {
            using (var admin = new Client(_app, "admin"))
            {
                var page = admin.Post("/Create/Index", new Dictionary<string, string>
                {
                    { "Name", "Late signals" }, { "Description", "d" }, { "Organisation", HeadOffice },
                    { "Availability", "2027-01-01" }, { "ExpiryDate", "2026-12-31" }
                });

                Assert.Contains("DateError=true", admin.LastUrl);
                Assert.Contains("The availability date must not be later than the expiry date.", page);
                Assert.Null(_app.Scalar("SELECT Id FROM FrameworkTemplates WHERE Name = @id", "Late signals"));
            }
        }

        [Fact]
        public void EmployerMayCreateForOwnOrganisationTreeOnly()
        {
            using (var employer = new Client(_app, "employer"))
            {
                var page = employer.Get("/Create/Index");
                // The employer's organisation choices include the north branch but not the other
                // company.
                Assert.Contains(NorthBranch, page);
                Assert.DoesNotContain(OtherCompany, page);

                Assert.NotEqual(Guid.Empty, Create(employer, "Branch welding", NorthBranch));
                // The create for a foreign organisation is refused and saves no row, so Create
                // returns Guid.Empty.
                Assert.Equal(Guid.Empty, Create(employer, "Foreign welding", OtherCompany));
            }
        }

        [Fact]
        public void EmployerSavesDetailsAndOwnership()
        {
            using (var employer = new Client(_app, "employer"))
            {
                var id = Create(employer, "Station cleaning");
                var fields = Details(" Station hygiene ", NorthBranch);
                fields["LevelOrderBySelect"] = "Name";
                fields["Public"] = "true";
                fields["Cpd"] = "true";
                fields["MetaLabel2"] = "Region";
                fields["MetaValue2"] = "North";

                var page = Edit(employer, id, "Save", fields);

                Assert.Contains("The framework was updated.", page);
                Assert.Contains("value=\"Station hygiene\"", page);
                Assert.Equal("Station hygiene", _app.Scalar("SELECT Name FROM FrameworkTemplates WHERE Id = @id", id));
                Assert.Equal(new Guid(NorthBranch), _app.Scalar("SELECT Organisation FROM FrameworkTemplates WHERE Id = @id", id));
                Assert.Equal((int)FrameworkTemplate.OrderBy.Name, _app.Scalar("SELECT LevelOrderBy FROM FrameworkTemplates WHERE Id = @id", id));
                // Master is not posted, so it is saved as false while Public and Cpd are true.
                Assert.Equal(true, _app.Scalar("SELECT Public AND Cpd AND NOT Master FROM FrameworkTemplates WHERE Id = @id", id));
                Assert.Equal("North", _app.Scalar("SELECT MetaValue2 FROM FrameworkTemplates WHERE Id = @id", id));
                Assert.Equal(1L, _app.Scalar("SELECT COUNT(*) FROM OrganisationFrameworks WHERE FrameworkId = @id AND OrganisationId = @p1", id, new Guid(NorthBranch)));
            }
        }

        [Fact]
        public void SaveDatesSetExpiredOrDraftAndRefuseAvailabilityAfterExpiry()
        {
            using (var admin = new Client(_app, "admin"))
            {
                var id = Create(admin, "Old timetable");
                var fields = Details("Old timetable");

                // Both dates lie in the past, so saving marks the framework Expired.
                fields["Availability"] = "2020-01-01";
                fields["ExpiryDate"] = "2021-01-01";
                Assert.Contains("Status: Expired", Edit(admin, id, "Save", fields));

                // With no expiry date, a past availability leaves the framework Draft.
                fields.Remove("ExpiryDate");
                Assert.Contains("Status: Draft", Edit(admin, id, "Save", fields));

                fields["Name"] = "Renamed timetable";
                fields["Availability"] = "2030-01-01";
                fields["ExpiryDate"] = "2029-01-01";
                // Availability 2030 comes after expiry 2029, so nothing is written: the rename to
                // "Renamed timetable" does not reach the row.
                var page = Edit(admin, id, "Save", fields);
                Assert.Contains("DateError=true", admin.LastUrl);
                Assert.Contains("The availability date must not be later than the expiry date.", page);
                Assert.Equal("Old timetable", _app.Scalar("SELECT Name FROM FrameworkTemplates WHERE Id = @id", id));

                // Without a name, the save fails with the general message rather than the date
                // message.
                fields.Remove("Name");
                fields.Remove("ExpiryDate");
                Assert.Contains("The framework could not be saved.", Edit(admin, id, "Save", fields));
            }
        }

        [Fact]
        public void VersionCopiesTreeAndThresholdsAndPublishingItArchivesTheLiveOne()
        {
            using (var admin = new Client(_app, "admin"))
            {
                var id = Create(admin, "Bridge painting");
                var root = (Guid)_app.Scalar("SELECT Id FROM Competencies WHERE ParentId = @id", id);
                // The threshold and the child are written straight to the database, so "Create
                // version" must copy rows the web pages never created.
                DB.Insert(new Threshold { CompetencyId = root, High = 3, Low = 1 });
                DB.Insert(new Competency { Name = "Primer", Framework = id, ParentId = root });

                Assert.Contains("Status: Published", Edit(admin, id, "Publish framework"));
                Assert.Equal((int)SYNEMEX.PDL.Versioning.Domain.Versioning.VersionStatus.Live, _app.Scalar("SELECT Status FROM Versionings WHERE ObjectId = @id", id));

                var page = Edit(admin, id, "Create version");
                // The new version is the template whose OriginalFramework is the first one.
                var newId = (Guid)_app.Scalar("SELECT Id FROM FrameworkTemplates WHERE OriginalFramework = @id", id);
                Assert.Equal("/Edit/Index/" + newId, admin.LastUrl);
                Assert.Contains("Status: Draft | Version: 2", page);
                // The threshold moved to the new version's root, the competency whose ParentId is
                // the new framework id.
                Assert.Equal(3, _app.Scalar("SELECT t.High FROM Thresholds t JOIN Competencies c ON c.Id = t.CompetencyId WHERE c.ParentId = @id", newId));
                Assert.Equal(1L, _app.Scalar("SELECT COUNT(*) FROM Competencies WHERE Framework = @id AND Name = 'Primer'", newId));
                Assert.Equal(id, _app.Scalar("SELECT SourceObjectId FROM Versionings WHERE ObjectId = @id", newId));

                // Publishing version 2 archives the live version 1.
                Edit(admin, newId, "Publish framework");
                Assert.Equal((int)FrameworkTemplate.FrameworkStatus.Archived, Status(id));
                Assert.Equal((int)FrameworkTemplate.FrameworkStatus.Published, Status(newId));
                Assert.Equal(2, _app.Scalar("SELECT Version FROM Versionings WHERE ObjectId = @id", newId));

                Assert.Contains("Status: Archived", Edit(admin, newId, "Archive framework"));
            }
        }

        [Fact]
        public void NavigationButtonsOpenTheirPages()
        {
            using (var admin = new Client(_app, "admin"))
            {
                var id = Create(admin, "Signal testing");

                Edit(admin, id, "Edit competencies");
                Assert.Equal("/Competency/Index/" + id, admin.LastUrl);
                Edit(admin, id, "View competencies");
                Assert.Equal("/Competency/Index/" + id + "?view=true", admin.LastUrl);
                Edit(admin, id, "Manage framework criteria");
                Assert.Equal("/AssessmentCriteria/Index/" + id, admin.LastUrl);
                Edit(admin, id, "Manage framework evidence");
                Assert.Equal("/FrameworkEvidence/Index/" + id, admin.LastUrl);
            }
        }

        [Fact]
        public void EditOfForeignOrUnknownFrameworkGoesBackToTheList()
        {
            using (var admin = new Client(_app, "admin"))
            using (var other = new Client(_app, "other"))
            {
                var id = Create(admin, "Head office drainage");

                other.Get("/Edit/Index/" + id);
                Assert.Equal("/", other.LastUrl);
                // The post carries the token from /Create/Index. It is still sent back to the list
                // and the status stays Draft, so the foreign user changed nothing.
                other.Post("/Edit/Index/" + id, new Dictionary<string, string> { { "btn1", "Archive framework" } }, true, "/Create/Index");
                Assert.Equal("/", other.LastUrl);
                Assert.Equal((int)FrameworkTemplate.FrameworkStatus.Draft, Status(id));
                // An unknown id also sends even the admin back to the list.
                admin.Get("/Edit/Index/" + Guid.NewGuid());
                Assert.Equal("/", admin.LastUrl);
            }
        }
    }
}

/*
 * Exercises the framework-select pages, which build a target framework by copying competencies
 * from a published source. A test opens a page and posts Validate or Save with compId, id and
 * parentId fields. It also presses form buttons through btn1 (Reset, Publish, Create new version,
 * Edit competencies, Take Assessment or Back), then checks the resulting rows. Source seeds a
 * small tree whose texts, target and evidence are expected on the copy. The JobRole, Task and
 * SelfAssessment pages create their own framework when opened and report it in a hidden
 * newFrameworkId field, which NewFrameworkId reads for later posts. Posts from another
 * organisation, or from a user without the needed role, are expected to change nothing.
 */
using System;
using System.Collections.Generic;
using SYNEMEX.Data;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.CompetencyAssessment.Domain;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.Database.DAO.Components.JobRoles.Models;
using Xunit;

namespace FrameworkManager.Tests
{
    /// <summary>The four select pages: build a framework from the competencies of another.</summary>
    [Collection("App")]
    public class SelectPageTests
    {
        /// <summary>
        /// Category id given to the source's Structures competency.
        /// </summary>
        private static readonly Guid Technical = new Guid("70000000-0000-0000-0000-000000000001");
        private readonly App _app;
        private readonly FrameworkManagerDao _db = new FrameworkManagerDao();

        public SelectPageTests(App app)
        {
            _app = app;
        }

        /// <summary>A published source: root, category "Structures" (level 2 text), competence "Bearings"
        /// under it (level 1 text, target 3, one evidence item).</summary>
        private Competency[] Source(string name)
        {
            // A published master, so the select pages offer it as a source; the category sits
            // under the source's root.
            var source = App.SaveFramework(name, FrameworkTemplate.FrameworkStatus.Published, master: true);
            var category = App.SaveCompetency(source.Id, App.RootId(source.Id), "Structures", Technical);
            var competence = App.SaveCompetency(source.Id, category.Id, "Bearings");
            _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = category.Id.Value, Level = 2, Text = "Structures two", Updated = DateTimeOffset.Now });
            _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = competence.Id.Value, Level = 1, Text = "Bearings one", Updated = DateTimeOffset.Now });
            _db.SaveTargetCriteria(new TargetCriteria { CompetencyId = competence.Id.Value, ObjectId = source.Id, Target = 3, Updated = DateTimeOffset.Now });
            // Mandatory evidence on the competence, which the copy is expected to keep.
            new EvidenceManagerContext().SaveEvidenceItem(new EvidenceItem { PrimaryObjectId = competence.Id.Value, SecondaryObjectId = source.Id, EvidenceType = EvidenceItem.EvidenceObjectType.Technical, Active = true, Mandatory = true, Updated = DateTime.UtcNow });
            // Index 0 is the category and 1 the competence; tests read the source framework id off
            // either one as frId.
            return new[] { category, competence };
        }

        /// <summary>
        /// Returns the raw boxed value, so assertions must match its type: 1L for counts, int for
        /// Status and Target.
        /// </summary>
        private object Scalar(string sql, object id)
        {
            return _app.Scalar(sql, id);
        }

        private string NewFrameworkId(string page)
        {
            // First capture of the hidden newFrameworkId input, the framework that the page
            // created or shows.
            return System.Text.RegularExpressions.Regex.Match(page, "name=\"newFrameworkId\" value=\"([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>The fields of the script's Save: copy competency under the root of framework.</summary>
        private static Dictionary<string, string> Drop(Competency competency, string framework)
        {
            // compId is the competency to copy and id the target framework.
            return new Dictionary<string, string> { { "compId", competency.Id.ToString() }, { "id", framework }, { "parentId", "" } };
        }

        private object Count(string framework)
        {
            // Passes a Guid, so the parameter matches the uuid column without the ::uuid cast.
            return Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", new Guid(framework));
        }

        private static Dictionary<string, string> Form(string button, string framework, string source = null)
        {
            // btn1 carries the caption of the pressed button, which picks the action; Framework,
            // when given, picks the source.
            var form = new Dictionary<string, string> { { "btn1", button }, { "newFrameworkId", framework } };
            if (source != null) form["Framework"] = source;
            return form;
        }

        [Fact]
        public void FrameworkSelectCopiesACategoryWithItsCompetenceThenResets()
        {
            var source = Source("Select source");
            var target = App.SaveFramework("Select target", master: true);
            var id = target.Id.ToString();
            using (var admin = new Client(_app, "admin"))
            {
                // Show framework redirects to the same page with frId naming the chosen source,
                // and with reset and activate set to false.
                admin.Post("/FrameworkSelect/Index/" + id, Form("Show framework", id, source[0].Framework.ToString()));
                Assert.Equal("/FrameworkSelect/Index/" + id + "?reset=false&activate=false&frId=" + source[0].Framework, admin.LastUrl);

                // A drop on the right tree's root sends no parentId.
                Assert.Equal("true", admin.Post("/FrameworkSelect/Validate", "compId", source[0].Id.ToString(), "id", id, "parentId", "", "competency", "false"));
                // Posted without a page's token, this Save copies nothing, so the target still
                // holds only its root.
                admin.Post("/FrameworkSelect/Save", "compId", source[0].Id.ToString(), "id", id, "parentId", "");
                Assert.Equal(1L, Count(id));
                // Posted with the token of the page that shows this source, Save copies the
                // category with its competence and answers with the copy's id.
                var copy = new Guid(admin.Post("/FrameworkSelect/Save", Drop(source[0], id), true, "/FrameworkSelect/Index/" + id + "?frId=" + source[0].Framework));
                Assert.Contains("<summary>Bearings</summary>", admin.Get("/FrameworkSelect/Index/" + id));

                // The copy hangs under the target's root and links back to the source category
                // through RelationshipId.
                Assert.Equal(App.RootId(target.Id), _db.GetCompetencyById(copy).ParentId);
                Assert.Equal(source[0].Id, _db.GetCompetencyById(copy).RelationshipId);
                var bearings = _db.GetCompetenciesByParentIdAsList(copy)[0];
                Assert.Equal(source[1].Id, bearings.RelationshipId);
                // Five texts ordered by level: the competence's own level-1 text, the category's
                // level-2 text, and fixed texts for the levels neither one sets.
                Assert.Equal("No knowledge|Bearings one|Structures two|Practitioner|Expert",
                    Scalar("SELECT string_agg(Text, '|' ORDER BY Level) FROM AssessmentCriterias WHERE CompetencyId = @id", bearings.Id.Value));
                // Target 3 and the mandatory evidence item come across with the competence.
                Assert.Equal(3, Scalar("SELECT Target FROM TargetCriterias WHERE CompetencyId = @id", bearings.Id.Value));
                Assert.Equal(1L, Scalar("SELECT count(*) FROM EvidenceItems WHERE PrimaryObjectId = @id AND Mandatory", bearings.Id.Value));

                admin.Post("/FrameworkSelect/Index/" + id, Form("Edit competencies", id));
                // Edit competencies redirects to the competency editor of the target.
                Assert.StartsWith("/Competency/Index/" + id, admin.LastUrl);

                // Reset reports itself and leaves the target with just its root.
                Assert.Contains("The framework has been reset.", admin.Post("/FrameworkSelect/Index/" + id, Form("Reset", id)));
                Assert.Equal(1L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", target.Id.Value));
            }
        }

        [Fact]
        public void ValidateKeepsCategoriesAndCompetencesUnderSeparateParents()
        {
            var source = Source("Validate source");
            var target = App.SaveFramework("Validate target", master: true);
            var id = target.Id.ToString();
            // A new catalogue entry with a colour, used as Own category's category so that
            // GetColour has a colour to return.
            var colouredCategory = Guid.NewGuid();
            _db.SaveCompetencyCatalogue(new CompetencyCatalogue { CatalogueId = colouredCategory, HexColour = "#ab1234" });
            var category = App.SaveCompetency(target.Id, App.RootId(target.Id), "Own category", colouredCategory);
            var competence = App.SaveCompetency(target.Id, category.Id, "Own competence");
            using (var admin = new Client(_app, "admin"))
            {
                // Posts the source competence to a candidate parent; the last argument says
                // whether it is dropped as a competence.
                Func<string, string, string> validate = (parent, isCompetence) => admin.Post("/FrameworkSelect/Validate",
                    "compId", source[1].Id.ToString(), "id", id, "parentId", parent, "competency", isCompetence);
                // On the root only a category is accepted; under a category only a competence;
                // under a competence, a category answers true.
                Assert.Equal("false", validate("", "true"));
                Assert.Equal("true", validate("", "false"));
                Assert.Equal("true", validate(category.Id.ToString(), "true"));
                Assert.Equal("false", validate(category.Id.ToString(), "false"));
                Assert.Equal("true", validate(competence.Id.ToString(), "false"));
                // GetColour gives the catalogue colour for the category and an empty string for a
                // competence without one.
                Assert.Equal("#ab1234", admin.Post("/FrameworkSelect/GetColour", "compId", category.Id.ToString()));
                Assert.Equal("", admin.Post("/FrameworkSelect/GetColour", "compId", competence.Id.ToString()));
            }
        }

        [Fact]
        public void FrameworkSelectListsPublishedSourcesAndTurnsAwayOtherOrganisations()
        {
            var source = Source("Published choice");
            App.SaveFramework("Draft choice", master: true);
            var target = App.SaveFramework("Head office target", master: true);
            var id = target.Id.ToString();
            // A framework of the third organisation, whose select page the other user posts from.
            var own = "/FrameworkSelect/Index/" + App.SaveFramework("Other company's own", organisation: new Guid("10000000-0000-0000-0000-000000000003")).Id;
            using (var admin = new Client(_app, "admin"))
            using (var other = new Client(_app, "other"))
            {
                var page = admin.Get("/FrameworkSelect/Index/" + target.Id);
                // Only the published master is offered as a source; the draft is not.
                Assert.Contains(">Published choice</option>", page);
                Assert.DoesNotContain(">Draft choice</option>", page);
                // Another organisation's user who opens the target's page is sent to the site
                // root.
                other.Get("/FrameworkSelect/Index/" + target.Id);
                Assert.Equal("/", other.LastUrl);

                // Posts from the page of its own framework change no framework of another organisation.
                App.SaveCompetency(target.Id, App.RootId(target.Id), "Kept");
                // This Save is aimed at the target but carries the token of the other user's own
                // page.
                other.Post("/FrameworkSelect/Save", Drop(source[0], id), true, own + "?frId=" + source[0].Framework);
                other.Post(own, Form("Reset", id));
                Assert.Equal(2L, Count(id));
            }
        }

        [Fact]
        public void WithNothingPublishedTheSelectPagesOpenOnTheNewFrameworkAlone()
        {
            // As on a new install: no published framework to offer as the source, and no default.
            _app.Scalar("UPDATE FrameworkTemplates SET Status = Status + 100 WHERE Status = @id", (int)FrameworkTemplate.FrameworkStatus.Published);
            try
            {
                using (var admin = new Client(_app, "admin"))
                {
                    // Create with a name, description and HeadOffice redirects to the new
                    // framework's select page.
                    var pages = new List<string> { admin.Post("/Create/Index", new Dictionary<string, string>
                        { { "Name", "First framework" }, { "Description", "d" }, { "Organisation", "10000000-0000-0000-0000-000000000001" } }) };
                    Assert.StartsWith("/FrameworkSelect/Index/", admin.LastUrl);
                    // A fresh job role and a fresh task open their select pages with no source
                    // either.
                    pages.Add(admin.Get("/JobRoleFrameworkSelect/Index/" + DB.Insert(new JobRole { Name = "Surveyor" }).Id));
                    pages.Add(admin.Get("/TaskFrameworkSelect/Index/" + DB.Insert(new SYNEMEX.PDL.Versioning.Domain.Task { Name = "Survey a track" }).Id));
                    foreach (var page in pages)
                    {
                        // tree renders with no items, while tree2 has at least one.
                        Assert.Contains("<ul id='tree'></ul>", page);
                        Assert.Contains("<ul id='tree2'><li", page);
                    }
                }
            }
            finally
            {
                _app.Scalar("UPDATE FrameworkTemplates SET Status = Status - 100 WHERE Status >= 100");
            }
        }

        /// <summary>
        /// Criteria texts of competencies whose parent is the given framework id, which are the top
        /// level, joined by |.
        /// </summary>
        private const string RootTexts = "SELECT string_agg(a.Text, '|') FROM AssessmentCriterias a JOIN Competencies c ON c.Id = a.CompetencyId WHERE c.ParentId = @id";

        [Fact]
        public void JobRolePagePublishesAndVersionsItsFramework()
        {
            var source = Source("Job role source");
            var jobRole = DB.Insert(new JobRole { Name = "Crane driver" }).Id.Value;
            var path = "/JobRoleFrameworkSelect/Index/" + jobRole;
            using (var admin = new Client(_app, "admin"))
            {
                // Opening the page with frId creates the job role's framework and reports its id.
                var page = admin.Get(path + "?frId=" + source[0].Framework);
                var first = NewFrameworkId(page);
                Assert.Contains("<h1>Job Role - Crane driver</h1>", page);
                // The new framework already carries evidence items of types 5 and 6.
                Assert.Equal("5,6", Scalar("SELECT string_agg(EvidenceType::text, ',' ORDER BY EvidenceType) FROM EvidenceItems WHERE SecondaryObjectId = @id", new Guid(first)));
                // Without a page token, this Save copies nothing.
                admin.Post("/JobRoleFrameworkSelect/Save", "compId", source[1].Id.ToString(), "id", first, "parentId", "");
                admin.Get(path);
                // After a revisit, the framework names its job role in MetaLabel1 and MetaValue1.
                Assert.Equal("JobRole: Crane driver", Scalar("SELECT MetaLabel1 || ': ' || MetaValue1 FROM FrameworkTemplates WHERE Id = @id", new Guid(first)));
                admin.Post("/JobRoleFrameworkSelect/Save", Drop(source[1], first), true, path + "?frId=" + source[0].Framework);
                using (var other = new Client(_app, "other"))
                {
                    // A Reset posted by the other user from its own job role page leaves this
                    // framework alone.
                    other.Post("/JobRoleFrameworkSelect/Index/" + DB.Insert(new JobRole { Name = "Other's role" }).Id, Form("Reset", first));
                }
                // Root plus the one copied competence.
                Assert.Equal(2L, Count(first));

                // Each top-level competency's level texts go to its own counterpart in the new version.
                var root = App.RootId(new Guid(first));
                _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = root, Level = 1, Text = "Root one", Updated = DateTimeOffset.Now });
                // Extra top gets the framework id as its parent, so it sits beside the root, not
                // under it.
                var extra = App.SaveCompetency(new Guid(first), new Guid(first), "Extra top");
                _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = extra.Id.Value, Level = 1, Text = "Extra one", Updated = DateTimeOffset.Now });

                Assert.Contains("The framework has been published.", admin.Post(path, Form("Publish", first)));
                // Publish writes status 2.
                Assert.Equal(2, Scalar("SELECT Status FROM FrameworkTemplates WHERE Id = @id", new Guid(first)));

                // Create new version answers with the page of a new framework id at version 2.
                page = admin.Post(path, Form("Create new version", first));
                var second = NewFrameworkId(page);
                Assert.Contains("Status Draft, version 2", page);
                // The published first version is set to 3, and so is the new version's Versioning
                // row.
                Assert.Equal(3, Scalar("SELECT Status FROM FrameworkTemplates WHERE Id = @id", new Guid(first)));
                Assert.Equal(3, Scalar("SELECT Status FROM Versionings WHERE ObjectId = @id", new Guid(second)));
                // The previous version is preselected as the source.
                Assert.Contains("<option value=\"" + first + "\" selected>", page);
                Assert.Equal("Root one", Scalar(RootTexts, new Guid(second)));

                // With another source chosen, Save copies from that source, not the previous version.
                admin.Post("/JobRoleFrameworkSelect/Save", Drop(source[1], second), true, path + "?frId=" + source[0].Framework);
                // Root plus the competence copied from Job role source.
                Assert.Equal(2L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", new Guid(second)));

                admin.Post(path, Form("Edit competencies", second));
                // The job-role forms of Edit and Back lead to the job-role competency editor and
                // to the job role's edit page.
                Assert.Equal("/Competency/IndexJobRole/" + second, admin.LastUrl);
                admin.Post(path, Form("Back", second));
                Assert.Equal("/JobRole/Edit/" + jobRole, admin.LastUrl);
            }
        }

        [Fact]
        public void TaskPageNeedsTaskAccessThenPublishesVersionsAndResets()
        {
            var source = Source("Task source");
            var task = DB.Insert(new SYNEMEX.PDL.Versioning.Domain.Task { Name = "Paint a girder" }).Id.Value;
            var path = "/TaskFrameworkSelect/Index/" + task;
            using (var employer = new Client(_app, "employer"))
            using (var admin = new Client(_app, "admin"))
            {
                // Employer lacks the task role and is sent to the site root.
                employer.Get(path);
                Assert.Equal("/", employer.LastUrl);

                var first = NewFrameworkId(admin.Get(path + "?frId=" + source[0].Framework));
                // Task frameworks start with evidence items of types 9 and 10.
                Assert.Equal("9,10", Scalar("SELECT string_agg(EvidenceType::text, ',' ORDER BY EvidenceType) FROM EvidenceItems WHERE SecondaryObjectId = @id", new Guid(first)));
                admin.Post("/TaskFrameworkSelect/Save", Drop(source[0], first), true, path + "?frId=" + source[0].Framework);
                // Copying the category brings its competence along: root plus two.
                Assert.Equal(3L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", new Guid(first)));
                Assert.Equal("Task: Paint a girder", Scalar("SELECT MetaLabel1 || ': ' || MetaValue1 FROM FrameworkTemplates WHERE Id = @id", new Guid(first)));

                // Without the task role, no copy or reset goes through, even with the token of a page the user may open.
                var employerPage = "/FrameworkSelect/Index/" + source[0].Framework + "?frId=" + source[0].Framework;
                employer.Post("/TaskFrameworkSelect/Save", Drop(source[1], first), true, employerPage);
                employer.Post(path, Form("Reset", first), true, employerPage);
                // Still the three rows that admin's copy left.
                Assert.Equal(3L, Count(first));

                var root = App.RootId(new Guid(first));
                _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = root, Level = 1, Text = "Root one", Updated = DateTimeOffset.Now });
                var extra = App.SaveCompetency(new Guid(first), new Guid(first), "Extra top");
                _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = extra.Id.Value, Level = 1, Text = "Extra one", Updated = DateTimeOffset.Now });
                Assert.Contains("The framework has been published.", admin.Post(path, Form("Publish", first)));
                Assert.Equal(2, Scalar("SELECT Status FROM FrameworkTemplates WHERE Id = @id", new Guid(first)));

                var second = NewFrameworkId(admin.Post(path, Form("Create new version", first)));
                // The new version is numbered 2.
                Assert.Equal(2, Scalar("SELECT Version FROM FrameworkTemplates WHERE Id = @id", new Guid(second)));
                Assert.Equal("Root one", Scalar(RootTexts, new Guid(second)));
                admin.Post("/TaskFrameworkSelect/Save", Drop(source[1], second), true, path + "?frId=" + source[0].Framework);
                // Save into the second version adds one competence beside its root.
                Assert.Equal(2L, Count(second));
                Assert.Contains("The framework has been reset.", admin.Post(path, Form("Reset", second)));
                // Reset leaves only the root.
                Assert.Equal(1L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", new Guid(second)));

                admin.Post(path, Form("Edit competencies", second));
                // Edit competencies goes to the task form of the editor.
                Assert.Equal("/Competency/IndexTask/" + second, admin.LastUrl);
            }
        }

        [Fact]
        public void SelfAssessmentPageStartsAnAssessmentOnceItHasCompetencies()
        {
            var source = Source("Self assessment source");
            var template = DB.Insert(new AssessmentTemplate { Name = "Yearly review", Description = "Rate yourself" }).Id.Value;
            var path = "/SelfAssessmentFrameworkSelect/Index/" + template;
            using (var admin = new Client(_app, "admin"))
            {
                var framework = NewFrameworkId(admin.Get(path + "?frId=" + source[0].Framework));
                // Opening the page links the template to the new framework, which starts at status
                // 9.
                Assert.Equal(new Guid(framework), Scalar("SELECT Framework FROM AssessmentTemplates WHERE Id = @id", template));
                Assert.Equal(9, Scalar("SELECT Status FROM FrameworkTemplates WHERE Id = @id", new Guid(framework)));

                // Take Assessment is refused while the framework has no copied competency.
                Assert.Contains("Copy at least one competency", admin.Post(path, Form("Take Assessment", framework, source[0].Framework.ToString())));
                admin.Post("/SelfAssessmentFrameworkSelect/Save", "compId", source[1].Id.ToString(), "id", framework, "parentId", "");
                // The token-less Save copied nothing, so only the root is there.
                Assert.Equal(1L, Count(framework));
                admin.Post("/SelfAssessmentFrameworkSelect/Save", Drop(source[1], framework), true, path);

                // Another organisation's user, from the page of an assessment of its own, neither resets this framework nor deletes this template.
                using (var other = new Client(_app, "other"))
                {
                    var own = "/SelfAssessmentFrameworkSelect/Index/" + DB.Insert(new AssessmentTemplate { Name = "Other's review", Description = "Rate yourself" }).Id;
                    var ownFramework = NewFrameworkId(other.Get(own));
                    other.Post(path, Form("Reset", framework), true, own);
                    other.Post(path, Form("Back", ownFramework), true, own);
                }
                // Neither the other user's Reset nor their Back touched this framework or
                // template.
                Assert.Equal(2L, Count(framework));
                Assert.Equal(1L, Scalar("SELECT count(*) FROM AssessmentTemplates WHERE Id = @id", template));

                admin.Post(path, Form("Edit competencies", framework));
                // The individual editor's URL carries the template id as assId.
                Assert.Equal("/Competency/IndexIndividual/" + framework + "?assId=" + template, admin.LastUrl);

                admin.Post(path, Form("Take Assessment", framework));
                // Take Assessment redirects to the user assessment list, sets status 10 and
                // creates one assessment for the template.
                Assert.StartsWith("/UserAssessmentList?assId=", admin.LastUrl);
                Assert.Equal(10, Scalar("SELECT Status FROM FrameworkTemplates WHERE Id = @id", new Guid(framework)));
                Assert.Equal(1L, Scalar("SELECT count(*) FROM Assessments WHERE AssessmentTemplateId = @id", template));

                admin.Post(path, Form("Back", framework));
                // Back from the owner deletes the template, unlike the other user's Back.
                Assert.Equal(0L, Scalar("SELECT count(*) FROM AssessmentTemplates WHERE Id = @id", template));
            }
        }
    }
}

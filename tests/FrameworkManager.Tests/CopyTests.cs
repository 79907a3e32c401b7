/*
 * Integration tests for copying a framework, run through an HTTP client signed in as "admin", with
 * results checked by direct SQL on the copy's rows. Source seeds a small framework straight
 * through the data layer. Copy submits the copy form and returns the URL the client lands on,
 * which NewId reads for the new framework's id. The tests cover four things: picking a subtree
 * into the copy, which placements Validate accepts, Reset and Cancel on the picker page, and the
 * date check on the copy form.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using Xunit;

namespace FrameworkManager.Tests
{
    /// <summary>
    /// Joins the xUnit "App" collection, so every test shares one App fixture and none runs in
    /// parallel with another test in the collection.
    /// </summary>
    [Collection("App")]
    public class CopyTests
    {
        private readonly App _app;
        /// <summary>
        /// Seeds rows directly, bypassing the web pages.
        /// </summary>
        private readonly FrameworkManagerDao _db = new FrameworkManagerDao();

        public CopyTests(App app)
        {
            _app = app;
        }

        /// <summary>A framework: root, category Structures (own level 1 text, target 3) with the
        /// competences Load checks (own level 2 text with colour, threshold, evidence) and Welding,
        /// and category People.</summary>
        private Dictionary<string, Competency> Source(string name)
        {
            var framework = App.SaveFramework(name, FrameworkTemplate.FrameworkStatus.Published);
            // The framework's root competency is the first competency whose parent is the
            // framework id itself. It is stored under "root" so the add helper can use it as a
            // parent.
            var nodes = new Dictionary<string, Competency> { { "root", _db.GetCompetenciesByParentIdAsList(framework.Id.Value)[0] } };
            // Stores each saved competency under its name so later calls can use it as a parent. A
            // parent must therefore be added before its children, or the nodes[parent] lookup
            // throws KeyNotFoundException. A non-null third argument gives the node a category id,
            // as Structures and People have.
            Func<string, string, Guid?, Competency> add = (node, parent, category) => nodes[node] = App.SaveCompetency(framework.Id, nodes[parent].Id, node, category);
            add("Structures", "root", new Guid("70000000-0000-0000-0000-000000000001"));
            add("People", "root", new Guid("70000000-0000-0000-0000-000000000002"));
            add("Load checks", "Structures", null);
            add("Welding", "Structures", null);
            _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = nodes["Structures"].Id.Value, Level = 1, Text = "Knows the structure types", Updated = DateTimeOffset.Now });
            _db.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = nodes["Load checks"].Id.Value, Level = 2, Text = "Runs a load check", HexColour = "#ff0000", Updated = DateTimeOffset.Now });
            _db.SaveTargetCriteria(new TargetCriteria { CompetencyId = nodes["Structures"].Id.Value, ObjectId = framework.Id, Target = 3, Updated = DateTimeOffset.Now });
            _db.SaveThreshold(new Threshold { CompetencyId = nodes["Load checks"].Id.Value, High = 4, Low = 1 });
            new EvidenceManagerContext().SaveEvidenceItem(new EvidenceItem
            {
                PrimaryObjectId = nodes["Load checks"].Id.Value, SecondaryObjectId = framework.Id,
                EvidenceType = EvidenceItem.EvidenceObjectType.Evidence, Mandatory = true, Active = true, Updated = DateTime.Now
            });
            // Five competencies in all: root, Structures, People, Load checks and Welding.
            return nodes;
        }

        /// <summary>Saves the Copy page of source as name; the picker's URL afterwards.</summary>
        private static string Copy(Client admin, Guid source, string name, string availability = "2026-01-01", string expiry = "")
        {
            admin.Post("/Copy/Index/" + source, new Dictionary<string, string>
            {
                { "Name", name }, { "Description", name + " description" }, { "Availability", availability }, { "ExpiryDate", expiry },
                { "Organisation", "10000000-0000-0000-0000-000000000001" }, { "OriginalFramework", source.ToString() },
                { "Master", "true" }, { "MetaLabel1", "Sector" }, { "MetaValue1", "Civil" }, { "btn1", "Save" }
            }, false);
            // After a successful save this is the copy-competency picker; after a refused save it
            // is the Copy page again.
            return admin.LastUrl;
        }

        private static Guid NewId(string pickerUrl)
        {
            // Takes the first 36-character lowercase GUID after "newid=". If nothing matches, the
            // group value is empty and the Guid constructor throws FormatException.
            return new Guid(Regex.Match(pickerUrl, "newid=([0-9a-f-]{36})").Groups[1].Value);
        }

        private object Scalar(string sql, Guid framework)
        {
            return _app.Scalar(sql, framework);
        }

        private const string Criteria = "SELECT {0} FROM AssessmentCriterias a JOIN Competencies c ON c.Id = a.CompetencyId WHERE c.Framework = @id AND c.Name = @p1 AND a.Level = @p2";

        [Fact]
        public void AdminCopiesFrameworkWithPickedCompetenciesIntoTheCopysEditor()
        {
            var source = Source("Tunnel lining");
            var sourceId = source["root"].Framework;
            Guid copy;
            using (var admin = new Client(_app, "admin"))
            {
                // The search list offers a Copy link for the seeded framework.
                Assert.Contains("/Copy/Index/" + sourceId, admin.Get("/Index/Index?searchString=Tunnel+lining"));
                var page = admin.Get("/Copy/Index/" + sourceId);
                // The copy form suggests a name made from "Copy of " and the source's name.
                Assert.Contains("value=\"Copy of Tunnel lining\"", page);

                var picker = Copy(admin, sourceId, "Tunnel lining copy");
                Assert.StartsWith("/CopyCompetency", picker);
                Assert.Contains("oldFramework=" + sourceId, picker);
                copy = NewId(picker);
                page = admin.Get(picker);
                Assert.Contains("<ul id='tree2'>", page);
                Assert.Contains("data-id='" + source["Welding"].Id + "'", page);

                // Validate answers "true" for placing the Structures category at the top of the
                // still-empty copy.
                Assert.Equal("true", admin.Post("/CopyCompetency/Validate", "compId", source["Structures"].Id.ToString(), "id", copy.ToString(), "parentId", "", "competency", "false"));
                var save = new Dictionary<string, string> { { "compId", source["Structures"].Id.ToString() }, { "id", copy.ToString() }, { "parentId", "" } };
                // Without the picker page's antiforgery token the copy is refused and adds nothing.
                admin.Post("/CopyCompetency/Save", save, false);
                // Only the copy's own root exists, so the refused save wrote nothing.
                Assert.Equal(1L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", copy));
                // This save passes the picker page and returns the id of the node it added, which
                // then shows up in the picker's tree.
                var added = admin.Post("/CopyCompetency/Save", save, true, picker);
                Assert.Contains("data-id='" + added + "'", admin.Get(picker));

                // Saving the picker finishes the copy and opens the copy's competency editor.
                admin.Post(picker, new Dictionary<string, string> { { "id", copy.ToString() }, { "btn1", "Save" } });
                Assert.Equal("/Competency/IndexCopy/" + copy, admin.LastUrl);
            }

            Assert.Equal("Tunnel lining copy", Scalar("SELECT Name FROM FrameworkTemplates WHERE Id = @id", copy));
            Assert.Equal("Civil", Scalar("SELECT MetaValue1 FROM FrameworkTemplates WHERE Id = @id", copy));
            Assert.Equal(sourceId, Scalar("SELECT OriginalFramework FROM FrameworkTemplates WHERE Id = @id", copy));
            // Four competencies: the copy's root plus Structures, Load checks and Welding. People
            // was never picked.
            Assert.Equal(4L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", copy));
            Assert.Equal("Structures", Scalar("SELECT p.Name FROM Competencies c JOIN Competencies p ON p.Id = c.ParentId WHERE c.Framework = @id AND c.Name = 'Welding'", copy));
            // Own text once (with its colour), inherited and default texts for the other levels.
            Assert.Equal(1L, _app.Scalar(string.Format(Criteria, "count(*)"), copy, "Load checks", 2));
            Assert.Equal("#ff0000", _app.Scalar(string.Format(Criteria, "a.HexColour"), copy, "Load checks", 2));
            // Structures keeps exactly one level-1 row, its own text, with no second inherited row
            // beside it.
            Assert.Equal(1L, _app.Scalar(string.Format(Criteria, "count(*)"), copy, "Structures", 1));
            // Welding has no text of its own at level 1, so it carries the text of its parent
            // Structures.
            Assert.Equal("Knows the structure types", _app.Scalar(string.Format(Criteria, "a.Text"), copy, "Welding", 1));
            // Level 4 has no text anywhere in the source, so the copy fills it with the default
            // "Expert".
            Assert.Equal("Expert", _app.Scalar(string.Format(Criteria, "a.Text"), copy, "Welding", 4));
            Assert.Equal(15L, Scalar("SELECT count(*) FROM AssessmentCriterias a JOIN Competencies c ON c.Id = a.CompetencyId WHERE c.Framework = @id", copy));
            // The target of 3 set on Structures reaches Welding in the copy, bound to the copy's
            // framework id.
            Assert.Equal(3, Scalar("SELECT t.Target FROM TargetCriterias t JOIN Competencies c ON c.Id = t.CompetencyId WHERE c.Framework = @id AND c.Name = 'Welding' AND t.ObjectId = @id", copy));
            Assert.Equal(4, Scalar("SELECT t.High FROM Thresholds t JOIN Competencies c ON c.Id = t.CompetencyId WHERE c.Framework = @id AND c.Name = 'Load checks'", copy));
            // Load checks' mandatory evidence item is recreated against the copy's framework.
            Assert.Equal(1L, Scalar("SELECT count(*) FROM EvidenceItems e JOIN Competencies c ON c.Id = e.PrimaryObjectId WHERE e.SecondaryObjectId = @id AND c.Name = 'Load checks' AND e.Mandatory", copy));
        }

        [Fact]
        public void ValidateKeepsCompetencesAndCategoriesApartUnderOneParent()
        {
            // Validate is a query only, so after it the copy still holds just its root until the
            // Save below.
            var source = Source("Rail signalling");
            using (var admin = new Client(_app, "admin"))
            {
                var picker = Copy(admin, source["root"].Framework, "Rail signalling copy");
                var copy = NewId(picker).ToString();
                Func<string, string, bool, string> validate = (node, parent, competency) => admin.Post("/CopyCompetency/Validate",
                    "compId", source[node].Id.ToString(), "id", copy, "parentId", parent, "competency", competency ? "true" : "false");

                // While the copy's top holds nothing, a competence may still go there.
                Assert.Equal("true", validate("Welding", "", true));
                var structures = admin.Post("/CopyCompetency/Save", new Dictionary<string, string> { { "compId", source["Structures"].Id.ToString() }, { "id", copy }, { "parentId", "" } }, true, picker);

                // The copy's top now holds a category; Structures' copy holds competences.
                Assert.Equal("false", validate("Welding", "", true));
                // Another category may join Structures at the top, but it may not go under
                // Structures' copy, which already holds competences.
                Assert.Equal("true", validate("People", "", false));
                Assert.Equal("false", validate("People", structures, false));
                Assert.Equal("true", validate("Welding", structures, true));
            }
        }

        [Fact]
        public void ResetKeepsOnlyTheCopysRootAndCancelDeletesTheCopy()
        {
            var source = Source("Road marking");
            using (var admin = new Client(_app, "admin"))
            {
                var picker = Copy(admin, source["root"].Framework, "Road marking copy");
                var copy = NewId(picker);
                admin.Post("/CopyCompetency/Save", new Dictionary<string, string> { { "compId", source["Structures"].Id.ToString() }, { "id", copy.ToString() }, { "parentId", "" } }, true, picker);
                // Copying Structures brought its two competences along: root + Structures + Load
                // checks + Welding = 4.
                Assert.Equal(4L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", copy));

                // Reset leaves the copy on the picker with only its root, which is named after the
                // copy.
                admin.Post(picker, new Dictionary<string, string> { { "id", copy.ToString() }, { "btn1", "Reset" } });
                Assert.StartsWith("/CopyCompetency/Index/" + copy, admin.LastUrl);
                Assert.Equal("Road marking copy", Scalar("SELECT Name FROM Competencies WHERE Framework = @id", copy));
                Assert.Equal(1L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", copy));

                // Cancel removes the copy's template and competencies and returns to the start
                // page. The source's five competencies are untouched.
                admin.Post(admin.LastUrl, new Dictionary<string, string> { { "id", copy.ToString() }, { "btn1", "Cancel" } });
                Assert.StartsWith("/?reset=true", admin.LastUrl);
                Assert.Equal(0L, Scalar("SELECT count(*) FROM FrameworkTemplates WHERE Id = @id", copy));
                Assert.Equal(0L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", copy));
                Assert.Equal(5L, Scalar("SELECT count(*) FROM Competencies WHERE Framework = @id", source["root"].Framework));
            }
        }

        [Fact]
        public void AvailabilityAfterExpiryStaysOnTheCopyPageAndSavesNothing()
        {
            var source = Source("Dam inspection");
            using (var admin = new Client(_app, "admin"))
            {
                // Availability 2027-06-01 falls after expiry 2027-01-01, so the form is refused.
                var url = Copy(admin, source["root"].Framework, "Dam inspection copy", "2027-06-01", "2027-01-01");
                Assert.StartsWith("/Copy/Index/" + source["root"].Framework, url);
                Assert.Contains("DateError=true", url);
                Assert.Contains("must not be later than the expiry date", admin.Get(url));
            }
            // Nothing was saved under the copy's name.
            Assert.Equal(0L, _app.Scalar("SELECT count(*) FROM FrameworkTemplates WHERE Name = 'Dam inspection copy'"));
        }
    }
}

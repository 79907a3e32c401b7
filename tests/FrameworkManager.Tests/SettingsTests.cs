/*
 * These tests drive the web app over HTTP through Client sessions logged in as "admin" or
 * "employer". They post form fields, read back the rendered HTML or plain-text replies, and check
 * the database directly with _app.Scalar. Each test creates its own frameworks and competencies
 * through the static App helpers. Tests that change system-wide values (level defaults, catalogue
 * names and colours, the default font) put them back in finally blocks, because later tests in the
 * "App" collection read those shared rows; for example, the employer test expects the default
 * MaxLevel to be 4.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using Xunit;

namespace FrameworkManager.Tests
{
    /// <summary>Framework-wide criteria and evidence, and the system defaults and catalogue.</summary>
    [Collection("App")]
    public class SettingsTests
    {
        /// <summary>
        /// Shared fixture, used here only for direct SQL through Scalar; rows written by one test
        /// stay visible to the others.
        /// </summary>
        private readonly App _app;

        /// <summary>
        /// xunit injects the single App instance of the "App" collection, so every test class in
        /// that collection shares one application and database.
        /// </summary>
        public SettingsTests(App app)
        {
            _app = app;
        }

        private static string Selected(string page, string name)
        {
            // Finds the element whose name attribute matches, then lazily the first option marked
            // selected after it. Singleline lets .*? cross line breaks. For `name="ddMaxLevel">`
            // followed by `<option selected="selected" value="5"` it returns "5". A failed match
            // yields an empty string rather than throwing.
            return Regex.Match(page, "name=\"" + name + "\">.*?<option selected=\"selected\" value=\"([^\"]*)\"", RegexOptions.Singleline).Groups[1].Value;
        }

        private static Dictionary<string, string> Fields(params string[] nameValues)
        {
            var fields = new Dictionary<string, string>();
            // Arguments alternate name, value, so Fields("btn1", "Save Text", "level1", "x") gives
            // two entries. An odd count throws on the last i + 1, and a repeated name keeps its
            // later value.
            for (var i = 0; i < nameValues.Length; i += 2) fields[nameValues[i]] = nameValues[i + 1];
            return fields;
        }

        [Fact]
        public void AdminSetsFrameworkCriteriaAndSeesThemAgain()
        {
            var framework = App.SaveFramework("Wind turbines");
            var root = App.RootId(framework.Id);
            // Builds root, then "Blades", then "Blade lamination", so the leaf sits two levels
            // below the root and shows whether framework settings reach nested nodes.
            var leaf = App.SaveCompetency(framework.Id, App.SaveCompetency(framework.Id, root, "Blades").Id, "Blade lamination");
            var path = "/AssessmentCriteria/Index/" + framework.Id;
            using (var admin = new Client(_app, "admin"))
            {
                // The btn1 value picks which of the page's actions the same URL performs.
                var page = admin.Post(path, Fields("btn1", "Update level criteria", "ddMinLevel", "1", "ddMaxLevel", "5"));
                Assert.Contains("The criteria were updated.", page);
                Assert.Equal("1", Selected(page, "ddMinLevel"));
                Assert.Equal("5", Selected(page, "ddMaxLevel"));

                page = admin.Post(path, Fields("btn1", "Update threshold", "tbHigh", "4", "tbLow", "2"));
                Assert.Contains("name=\"tbHigh\" value=\"4\"", page);
                Assert.Contains("name=\"tbLow\" value=\"2\"", page);

                page = admin.Post(path, Fields("btn1", "Update default target", "ddTarget", "3"));
                Assert.Equal("3", Selected(page, "ddTarget"));
                // The default target is read from the leaf's row, so it was written to nested
                // competencies too, not only to the root.
                Assert.Equal(3, _app.Scalar("SELECT Target FROM TargetCriterias WHERE CompetencyId = @id", leaf.Id.Value));

                page = admin.Post(path, Fields("btn1", "Save Text", "level1", "Knows the basics", "level5", "Leads\nothers "));
                Assert.Contains("The level texts were saved.", page);
                // "Leads\nothers " comes back as "Leadsothers", so line breaks and trailing spaces
                // are removed when texts are saved.
                Assert.Equal("Leadsothers", admin.Post("/AssessmentCriteria/LevelText", "frameworkId", framework.Id.ToString(), "level", "5"));
                // Level 2 was never posted here, yet it returns the text that the default-levels
                // test restores for level 2, so unset framework levels fall back to the system
                // defaults.
                Assert.Equal("Working knowledge", admin.Post("/AssessmentCriteria/LevelText", "frameworkId", framework.Id.ToString(), "level", "2"));

                // The competency editor inherits them on a node two levels down.
                Assert.Equal("Leadsothers|||overide", admin.Post("/Competency/LevelText", "frameworkId", framework.Id.ToString(),
                    "level", "5", "competencyId", leaf.Id.ToString(), "isRoot", "No"));
                // The high threshold of 4 posted above is read back through the leaf, not the
                // root.
                Assert.Equal("4", admin.Post("/Competency/GetThreshold", "type", "high", "competencyId", leaf.Id.ToString()));
            }
            // Checked after the session is disposed, so the value is stored in the database rather
            // than only shown on the page.
            Assert.Equal(5, _app.Scalar("SELECT MaxLevel FROM FrameworkTemplates WHERE Id = @id", framework.Id.Value));
        }

        [Fact]
        public void CriteriaRejectBadRangesBlankThresholdAndTargetOutsideTheLevels()
        {
            // Min and max start as null, which lets the rejected post below be detected as
            // MaxLevel still being DBNull.
            var framework = App.SaveFramework("Cable splicing", minLevel: null, maxLevel: null);
            // Passing framework.Id as the parent makes a second top-level competency beside the
            // one App.RootId returns.
            var secondRoot = App.SaveCompetency(framework.Id, framework.Id, "Second root");
            var path = "/AssessmentCriteria/Index/" + framework.Id;
            using (var admin = new Client(_app, "admin"))
            {
                // Equal bounds (3 and 3) are rejected; the maximum must be strictly greater.
                Assert.Contains("The maximum level must be above the minimum level.",
                    admin.Post(path, Fields("btn1", "Update level criteria", "ddMinLevel", "3", "ddMaxLevel", "3")));
                Assert.Equal(DBNull.Value, _app.Scalar("SELECT MaxLevel FROM FrameworkTemplates WHERE Id = @id", framework.Id.Value));

                // One pair leaves the high threshold blank and the other makes high equal to low;
                // both must give the same message.
                foreach (var pair in new[] { new[] { "", "2" }, new[] { "2", "2" } })
                {
                    Assert.Contains("Give both thresholds, the high one above the low one.",
                        admin.Post(path, Fields("btn1", "Update threshold", "tbHigh", pair[0], "tbLow", pair[1])));
                }

                // Sets the range to 0–4 so that a target of 7 falls outside it.
                admin.Post(path, Fields("btn1", "Update level criteria", "ddMinLevel", "0", "ddMaxLevel", "4"));
                Assert.Contains("The default target must lie between the minimum and maximum levels.",
                    admin.Post(path, Fields("btn1", "Update default target", "ddTarget", "7")));

                // Every root competency gets the threshold, not only the first.
                admin.Post(path, Fields("btn1", "Update threshold", "tbHigh", "3", "tbLow", "1"));
                // Both the second root and the original root must carry High = 3.
                Assert.Equal(3, _app.Scalar("SELECT High FROM Thresholds WHERE CompetencyId = @id", secondRoot.Id.Value));
                Assert.Equal(3, _app.Scalar("SELECT High FROM Thresholds WHERE CompetencyId = @id", App.RootId(framework.Id)));
            }
        }

        [Fact]
        public void CriteriaPageIsOpenAtDraftOnly()
        {
            var draft = App.SaveFramework("Pipe welding");
            var archived = App.SaveFramework("Pipe welding", FrameworkTemplate.FrameworkStatus.Archived);
            using (var admin = new Client(_app, "admin"))
            {
                // The Save Text button is rendered disabled only when the framework's status locks
                // it.
                Assert.DoesNotContain("value=\"Save Text\" disabled", admin.Get("/AssessmentCriteria/Index/" + draft.Id));
                Assert.Contains("value=\"Save Text\" disabled", admin.Get("/AssessmentCriteria/Index/" + archived.Id));
            }
        }

        [Fact]
        public void CriteriaPostIsLockedAsThePageIs()
        {
            var archived = App.SaveFramework("Hull painting", FrameworkTemplate.FrameworkStatus.Archived);
            var copy = App.SaveFramework("Hull painting");
            // The copy stays Draft but points at a master framework through OriginalFramework,
            // which is the case an employer may not edit while an admin may.
            _app.Scalar("UPDATE FrameworkTemplates SET OriginalFramework = @p1 WHERE Id = @id", copy.Id.Value, App.SaveFramework("Hull painting", master: true).Id.Value);
            var threshold = Fields("btn1", "Update threshold", "tbHigh", "4", "tbLow", "2");
            using (var employer = new Client(_app, "employer"))
            {
                // Neither post is checked for a message; the effect is judged only by the
                // Thresholds count below.
                employer.Post("/AssessmentCriteria/Index/" + archived.Id, threshold);
                employer.Post("/AssessmentCriteria/Index/" + copy.Id, threshold);
            }
            // Zero rows for both roots shows that the server refused the archived framework and
            // the copy alike, not just that the page hid the controls.
            Assert.Equal(0L, _app.Scalar("SELECT count(*) FROM Thresholds WHERE CompetencyId IN (@id, @p1)", App.RootId(archived.Id), App.RootId(copy.Id)));
            // An admin may change the Draft copy of a master.
            using (var admin = new Client(_app, "admin"))
            {
                Assert.Contains("The criteria were updated.", admin.Post("/AssessmentCriteria/Index/" + copy.Id, threshold));
            }
        }

        [Fact]
        public void AdminSetsFrameworkEvidenceAndASaveReplacesIt()
        {
            // Status Update is past Draft, yet the admin can still save evidence, unlike the
            // employer in the next test.
            var framework = App.SaveFramework("Scaffolding", FrameworkTemplate.FrameworkStatus.Update);
            var path = "/FrameworkEvidence/Index/" + framework.Id;
            using (var admin = new Client(_app, "admin"))
            {
                var page = admin.Post(path, new Dictionary<string, string> { { "deCb", "Journal" }, { "ddMandatory", "1" } });
                Assert.Contains("The evidence requirements were saved.", page);
                Assert.Equal("1", Selected(page, "ddMandatory"));
                Assert.Equal("Journal", admin.Post("/FrameworkEvidence/EvidenceItems", "frameworkId", framework.Id.ToString()));

                // A second save with a different item must replace the first rather than add to
                // it.
                admin.Post(path, new Dictionary<string, string> { { "deCb", "Supervisor" }, { "ddMandatory", "0" } });
                Assert.Equal("Supervisor", admin.Post("/FrameworkEvidence/EvidenceItems", "frameworkId", framework.Id.ToString()));
                Assert.Equal("0", Selected(admin.Get(path), "ddMandatory"));
            }
            // Only active rows are counted, so the replaced item may remain as an inactive row.
            Assert.Equal(1L, _app.Scalar("SELECT count(*) FROM EvidenceItems WHERE SecondaryObjectId = @id AND Active", framework.Id.Value));
        }

        [Fact]
        public void NonAdminCannotChangeEvidenceOfAFrameworkPastDraft()
        {
            var framework = App.SaveFramework("Crane operation", FrameworkTemplate.FrameworkStatus.Update);
            var path = "/FrameworkEvidence/Index/" + framework.Id;
            using (var employer = new Client(_app, "employer"))
            {
                // The GET shows the lock message and the POST reports failure, and the count below
                // confirms nothing was written.
                Assert.Contains("cannot be changed", employer.Get(path));
                Assert.Contains("could not be saved", employer.Post(path, Fields("deCb", "Journal", "ddMandatory", "1")));
            }
            Assert.Equal(0L, _app.Scalar("SELECT count(*) FROM EvidenceItems WHERE SecondaryObjectId = @id", framework.Id.Value));
        }

        [Fact]
        public void AdminSetsDefaultLevelsAndTexts()
        {
            using (var admin = new Client(_app, "admin"))
            {
                try
                {
                    // These posts change the system-wide defaults, so the finally block must
                    // restore 0–4 and the original texts.
                    var page = admin.Post("/DefaultFrameworkLevel/Index", Fields("btn1", "Update level criteria", "ddMinLevel", "0", "ddMaxLevel", "5"));
                    Assert.Contains("The default levels were saved.", page);
                    Assert.Equal("5", Selected(page, "ddMaxLevel"));
                    // Raising the maximum to 5 adds a text field for level 5 to the form.
                    Assert.Contains("name=\"level5\"", page);

                    page = admin.Post("/DefaultFrameworkLevel/Index", Fields("btn1", "Save Text", "level0", "No knowledge", "level1", "Aware",
                        "level2", "Working knowledge", "level3", "Skilled practitioner", "level4", "Expert", "level5", "Authority"));
                    Assert.Contains("The default level texts were saved.", page);
                    Assert.DoesNotContain("class=\"error\"", page);
                    // An empty frameworkId asks for the default texts rather than a framework's.
                    Assert.Equal("Authority", admin.Post("/DefaultFrameworkLevel/LevelText", "frameworkId", "", "level", "5"));
                    Assert.Equal("Skilled practitioner", _app.Scalar("SELECT Text FROM FrameworkDefaults WHERE Level = 3"));

                    Assert.Contains("The maximum level must be above the minimum level.",
                        admin.Post("/DefaultFrameworkLevel/Index", Fields("btn1", "Update level criteria", "ddMinLevel", "4", "ddMaxLevel", "2")));
                    // The rejected 4–2 range left the stored default maximum at 5.
                    Assert.Equal(5, _app.Scalar("SELECT MaxLevel FROM LevelDefaults"));
                }
                finally
                {
                    // Restores the range and texts that other tests expect, such as MaxLevel 4 and
                    // "Working knowledge" for level 2.
                    admin.Post("/DefaultFrameworkLevel/Index", Fields("btn1", "Update level criteria", "ddMinLevel", "0", "ddMaxLevel", "4"));
                    admin.Post("/DefaultFrameworkLevel/Index", Fields("btn1", "Save Text", "level0", "No knowledge", "level1", "Aware",
                        "level2", "Working knowledge", "level3", "Practitioner", "level4", "Expert"));
                }
            }
        }

        [Fact]
        public void NonAdminIsSentFromDefaultLevelsToTheList()
        {
            using (var employer = new Client(_app, "employer"))
            {
                employer.Get("/DefaultFrameworkLevel/Index");
                // LastUrl holds the address reached after redirects; the employer lands on the
                // list page with both flags false.
                Assert.Equal("/?Success=false&Invalid=false", employer.LastUrl);
                // Its post turns them away the same way, and saves nothing.
                employer.Post("/DefaultFrameworkLevel/Index", Fields("btn1", "Update level criteria", "ddMinLevel", "1", "ddMaxLevel", "7"), true, "/CompetencyCatalogue/Index");
                Assert.Equal("/?Success=false&Invalid=false", employer.LastUrl);
                // Still 4, the value restored by the admin defaults test's finally block, so the
                // rejected 1–7 range was not saved.
                Assert.Equal(4, _app.Scalar("SELECT MaxLevel FROM LevelDefaults"));
            }
        }

        [Fact]
        public void CatalogueSavesCategoryColoursNamesAndFont()
        {
            // Fixed GUIDs serve as catalogue ids, and the form field names are built as "colour-"
            // or "name-" plus the id.
            const string technical = "70000000-0000-0000-0000-000000000001", behavioural = "70000000-0000-0000-0000-000000000002";
            var framework = App.SaveFramework("Catalogue colours", FrameworkTemplate.FrameworkStatus.Update);
            // The category is created with the technical GUID so that its catalogue colour can be
            // read back through this competency.
            var category = App.SaveCompetency(framework.Id, App.RootId(framework.Id), "Technical", new Guid(technical));
            using (var admin = new Client(_app, "admin"))
            {
                try
                {
                    var page = admin.Post("/CompetencyCatalogue/Index", Fields("colour-" + technical, "#336699", "name-" + technical, "Technical skills",
                        "colour-" + behavioural, "", "name-" + behavioural, "Behavioural", "FontSize", "14px"));
                    Assert.Contains("The catalogue was saved.", page);
                    Assert.Contains("name=\"name-" + technical + "\" value=\"Technical skills\"", page);
                    Assert.Contains("name=\"colour-" + technical + "\" value=\"#336699\"", page);
                    // The behavioural entry was posted with a blank colour, and no catalogue row
                    // is stored for it.
                    Assert.Equal(0L, _app.Scalar("SELECT count(*) FROM CompetencyCatalogues WHERE CatalogueId = @id", new Guid(behavioural)));
                    Assert.Equal("#336699", admin.Post("/Competency/GetColour", "compId", category.Id.ToString()));
                    Assert.Equal("14px", admin.Post("/CompetencyCatalogue/GetDefaultFontSize"));

                    Assert.Equal("true", admin.Post("/CompetencyCatalogue/SubmitStyle", "styleText", "Georgia"));
                    // The single family name posted is stored and returned as
                    // "Georgia,Georgia,serif".
                    Assert.Equal("Georgia,Georgia,serif", admin.Post("/CompetencyCatalogue/GetDefaultFont"));
                }
                finally
                {
                    // Undoes the rename, the catalogue row and the style change, because these
                    // tables are shared by every test using the fixture.
                    _app.Scalar("UPDATE Categories SET Name = 'Technical' WHERE Id = @id", new Guid(technical));
                    _app.Scalar("DELETE FROM CompetencyCatalogues WHERE CatalogueId = @id", new Guid(technical));
                    _app.Scalar("UPDATE FrameworkStyles SET FontFamily = 'Arial, Helvetica, sans-serif', FontSize = '12px'");
                }
            }
        }
    }
}

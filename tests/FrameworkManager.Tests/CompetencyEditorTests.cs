/*
 * Drives the competency editor over HTTP as a signed-in user and checks the results both in the
 * returned pages and directly in the database. Each test saves its own framework and adds a random
 * six-character suffix to names, so tests sharing the one App and database never collide, and Id
 * finds rows by that suffixed name. Press posts the editor form with a btn1 button value and the
 * page's antiforgery token. Ajax posts to the script endpoints with the token from the editor
 * page, while plain Client.Post calls carry none. Trees are built from the root down, since each
 * helper needs its parent's Id.
 */
using System;
using System.Collections.Generic;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using Xunit;

namespace FrameworkManager.Tests
{
    /// <summary>The competency editor (Competency/Index and its four sibling entry actions): tree
    /// editing, level texts and colours, evidence, targets and thresholds.</summary>
    [Collection("App")]
    public class CompetencyEditorTests
    {
        /// <summary>
        /// Category Guids sent as the Category field; the tests expect them stored in
        /// Competencies.Category.
        /// </summary>
        private const string Technical = "70000000-0000-0000-0000-000000000001";
        private const string Behavioural = "70000000-0000-0000-0000-000000000002";
        private readonly App _app;
        /// <summary>
        /// Six hex characters of a new Guid, unique to each test instance, appended to every saved
        /// name.
        /// </summary>
        private readonly string _suffix = Guid.NewGuid().ToString("N").Substring(0, 6);

        public CompetencyEditorTests(App app)
        {
            _app = app;
        }

        /// <summary>Id of the competency saved under name plus this test's suffix.</summary>
        private string Id(string name)
        {
            // Scalar binds the first value as @id. ToString turns the Guid into the text form the
            // form fields use.
            return _app.Scalar("SELECT Id FROM Competencies WHERE Name = @id", name + _suffix).ToString();
        }

        private long Count(string sql, string id)
        {
            // count(*) in PostgreSQL returns bigint, which arrives as long.
            return (long)_app.Scalar(sql, new Guid(id));
        }

        /// <summary>Presses button btn1 on the editor page of the framework with the fields.</summary>
        private string Press(Client client, Guid framework, string btn1, params string[] nameValues)
        {
            // The plain editor entry, Index, is the default action.
            return Press(client, "Index", framework, btn1, nameValues);
        }

        private string Press(Client client, string action, Guid framework, string btn1, params string[] nameValues)
        {
            var fields = new Dictionary<string, string> { { "btn1", btn1 } };
            // The values come in name/value pairs; a repeated name keeps its last value.
            for (var i = 0; i < nameValues.Length; i += 2) fields[nameValues[i]] = nameValues[i + 1];
            // Post fetches this same page first to take its antiforgery token.
            return client.Post("/Competency/" + action + "/" + framework, fields);
        }

        /// <summary>Posts as the editor page's script does, with the page's antiforgery token.</summary>
        private string Ajax(Client client, Guid framework, string action, params string[] nameValues)
        {
            var fields = new Dictionary<string, string>();
            for (var i = 0; i < nameValues.Length; i += 2) fields[nameValues[i]] = nameValues[i + 1];
            // These endpoints have no page of their own, so the token comes from the framework's
            // editor page.
            return client.Post("/Competency/" + action, fields, true, "/Competency/Index/" + framework);
        }

        private string AddCategory(Client client, Guid framework, string parentId, string name, string category = Technical)
        {
            // A node saved without isCompetence is a category. Its name carries the suffix so Id
            // can find it.
            Press(client, framework, "Save", "competencyId", parentId, "txtName", name + _suffix, "Category", category);
            return Id(name);
        }

        private string AddCompetence(Client client, Guid framework, string parentId, string name)
        {
            // isCompetence "true" marks the node as a competence, a leaf holding criteria.
            Press(client, framework, "Save", "competencyId", parentId, "txtName", name + _suffix, "isCompetence", "true", "Category", Technical);
            return Id(name);
        }

        [Fact]
        public void AdminBuildsRenamesMovesAndDeletesNodes()
        {
            // A fresh Draft framework; SaveFramework also creates its root competency.
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                var tech = AddCategory(admin, fw, App.RootId(fw).ToString(), "Structures");
                var people = AddCategory(admin, fw, App.RootId(fw).ToString(), "People", Behavioural);
                // The description holds a newline, which the saved value checked below drops.
                var page = Press(admin, fw, "Save", "competencyId", tech, "txtName", "Welding" + _suffix, "isCompetence", "true", "Category", Technical, "description", "Joins\nsteel");
                var welding = Id("Welding");
                // After Save the editor redirects to itself and asks for a tree refresh.
                Assert.Equal("/Competency/Index/" + fw + "?hasChanged=false&updateTree=true&frameId=" + fw, admin.LastUrl);
                Assert.Contains("The changes were saved.", page);
                // The new competence's tree item carries tech as data-parent and an empty
                // data-category.
                Assert.Contains("<li data-id='" + welding + "' data-parent='" + tech + "' data-category=''", page);
                Assert.Equal(Technical, _app.Scalar("SELECT Category FROM Competencies WHERE Id = @id", new Guid(tech)).ToString());
                Assert.Equal("Joinssteel", _app.Scalar("SELECT Description FROM Competencies WHERE Id = @id", new Guid(welding)));

                // The name is padded with spaces; the page below shows it trimmed, and the
                // category changes too.
                Press(admin, fw, "Update", "competencyId", tech, "txtName", " Steelwork" + _suffix + " ", "Category", Behavioural);
                Assert.Contains("<summary>Steelwork" + _suffix + "</summary>", admin.Get("/Competency/Index/" + fw));
                Assert.Equal(Behavioural, _app.Scalar("SELECT Category FROM Competencies WHERE Id = @id", new Guid(tech)).ToString());

                // A competence moved under another category is accepted, and the endpoint answers
                // "true".
                Assert.Equal("true", Ajax(admin, fw, "Update", "compId", welding, "parentId", people, "competency", "true"));
                Assert.Contains("<li data-id='" + welding + "' data-parent='" + people + "'", admin.Get("/Competency/Index/" + fw));

                // The Delete button removes the row itself, not only its tree item.
                Press(admin, fw, "Delete", "competencyId", welding);
                Assert.DoesNotContain(welding, admin.Get("/Competency/Index/" + fw));
                Assert.Equal(0L, Count("SELECT count(*) FROM Competencies WHERE Id = @id", welding));
            }
        }

        [Fact]
        public void MoveKeepsCategoriesAndCompetencesUnderSeparateParents()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                var tech = AddCategory(admin, fw, App.RootId(fw).ToString(), "Tech");
                var empty = AddCategory(admin, fw, App.RootId(fw).ToString(), "Empty");
                var welding = AddCompetence(admin, fw, tech, "Weld");

                // The root holds categories: a competence may not join them, a category may.
                Assert.Equal("false", Ajax(admin, fw, "Update", "compId", welding, "parentId", App.RootId(fw).ToString(), "competency", "true"));
                // A refused move leaves ParentId unchanged.
                Assert.Equal(tech, _app.Scalar("SELECT ParentId FROM Competencies WHERE Id = @id", new Guid(welding)).ToString());
                // Tech holds a competence: a category may not join it.
                Assert.Equal("false", Ajax(admin, fw, "Update", "compId", empty, "parentId", tech, "competency", "false"));
                // A category may join a category that holds no competence.
                Assert.Equal("true", Ajax(admin, fw, "Update", "compId", tech, "parentId", empty, "competency", "false"));
                Assert.Equal(empty, _app.Scalar("SELECT ParentId FROM Competencies WHERE Id = @id", new Guid(tech)).ToString());
            }
        }

        [Fact]
        public void LevelTextsAndColoursAreOwnInheritedOrDefault()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                var tech = AddCategory(admin, fw, App.RootId(fw).ToString(), "Levels");
                var welding = AddCompetence(admin, fw, tech, "Braze");
                // The colour is saved only because UseLevel1Colour is ticked.
                Press(admin, fw, "Update Level 1", "competencyId", tech, "level1", "Knows the basics", "UseLevel1Colour", "true", "1levelColour", "#ff0000");
                // No UseLevel2Colour here, so this colour is dropped.
                Press(admin, fw, "Update Level 2", "competencyId", welding, "level2", "Brazes alone", "2levelColour", "#00ff00");

                // Braze has no level 1 text, so it takes its parent's text with the inherited
                // marker.
                Assert.Equal("Knows the basics|||overide", admin.Post("/Competency/LevelText", "frameworkId", fw.ToString(), "level", "1", "competencyId", welding, "isRoot", "No"));
                // No node in the chain has level 3, so the endpoint gives its default text for
                // that level.
                Assert.Equal("Practitioner", admin.Post("/Competency/LevelText", "frameworkId", fw.ToString(), "level", "3", "competencyId", welding, "isRoot", "No"));
                // levels decodes to ['0','1',x,'2']; the unparseable x is skipped. Level 0 gives a
                // default, level 1 an inherited text and level 2 Braze's own text.
                Assert.Equal("[{\"Level\":0,\"Text\":\"No knowledge\"},{\"Level\":1,\"Text\":\"Knows the basics|||overide\"},{\"Level\":2,\"Text\":\"Brazes alone\"}]",
                    admin.Get("/Competency/GetLevels?frameworkId=" + fw + "&competencyId=" + welding + "&isRoot=No&levels=%5B%270%27,%271%27,x,%272%27%5D"));
                // The root does not climb: it gets its own text or the default.
                Assert.Equal("Aware", admin.Post("/Competency/LevelText", "frameworkId", fw.ToString(), "level", "1", "competencyId", App.RootId(fw).ToString(), "isRoot", "Yes"));

                // The colour is inherited from the parent like the text.
                Assert.Equal("#ff0000", admin.Post("/Competency/Colour", "frameworkId", fw.ToString(), "level", "1", "competencyId", welding));
                // Unticked, the colour box is not saved.
                Assert.Equal("NoneAllocated", admin.Post("/Competency/Colour", "frameworkId", fw.ToString(), "level", "2", "competencyId", welding));

                // Saving the level again replaces the row: the count stays 1 and the new colour is
                // served.
                Press(admin, fw, "Update Level 1", "competencyId", tech, "level1", "Knows more", "UseLevel1Colour", "true", "1levelColour", "#0000ff");
                Assert.Equal(1L, Count("SELECT count(*) FROM AssessmentCriterias WHERE CompetencyId = @id", tech));
                Assert.Equal("#0000ff", admin.Post("/Competency/Colour", "frameworkId", fw.ToString(), "level", "1", "competencyId", welding));

                // Empty text without colour clears the level.
                Press(admin, fw, "Update Level 1", "competencyId", tech, "level1", "");
                // The row is removed, so Braze falls back to the default level 1 text below.
                Assert.Equal(0L, Count("SELECT count(*) FROM AssessmentCriterias WHERE CompetencyId = @id", tech));
                Assert.Equal("Aware", admin.Post("/Competency/LevelText", "frameworkId", fw.ToString(), "level", "1", "competencyId", welding, "isRoot", "No"));

                // A competency type other than NotSet drops the competence's own texts.
                Press(admin, fw, "Update", "competencyId", welding, "txtName", "Braze" + _suffix, "isCompetence", "true", "CompType", "Assessment", "AssessmentList", "1");
                Assert.Equal(0L, Count("SELECT count(*) FROM AssessmentCriterias WHERE CompetencyId = @id", welding));
                Assert.Equal(1, _app.Scalar("SELECT AssessmentId FROM Competencies WHERE Id = @id", new Guid(welding)));
                // A rename that keeps the type keeps the texts.
                Press(admin, fw, "Update Level 2", "competencyId", welding, "level2", "Brazes alone");
                Press(admin, fw, "Update", "competencyId", welding, "txtName", "Brazing" + _suffix, "isCompetence", "true", "CompType", "Assessment", "AssessmentList", "1");
                // The type is unchanged here, so the level text saved just before survives the
                // rename.
                Assert.Equal(1L, Count("SELECT count(*) FROM AssessmentCriterias WHERE CompetencyId = @id", welding));
            }
        }

        [Fact]
        public void EvidenceIsSavedReplacedAndInherited()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                var tech = AddCategory(admin, fw, App.RootId(fw).ToString(), "Proof");
                var welding = AddCompetence(admin, fw, tech, "Rivet");
                // Two saves on the same node: the second replaces the first, leaving one active
                // item.
                Press(admin, fw, "Save evidence", "evidencecompetencyId", tech, "deCb", "Journal", "ddMandatory", "1");
                Press(admin, fw, "Save evidence", "evidencecompetencyId", tech, "deCb", "Supervisor", "ddMandatory", "1");
                Assert.Equal(1L, Count("SELECT count(*) FROM EvidenceItems WHERE PrimaryObjectId = @id AND Active", tech));

                // Rivet has no evidence, so it reports its parent's type and mandatory flag.
                Assert.Equal("Supervisor", admin.Post("/Competency/EvidenceItems", "frameworkId", fw.ToString(), "competencyId", welding, "isRoot", "No"));
                Assert.Equal("1", admin.Post("/Competency/IsMandatory", "frameworkId", fw.ToString(), "competencyId", welding, "isRoot", "No"));

                // Nothing ticked saves one typeless item, which stops the inheritance.
                Press(admin, fw, "Save evidence", "evidencecompetencyId", welding, "ddMandatory", "1");
                Assert.Equal("invalid", admin.Post("/Competency/EvidenceItems", "frameworkId", fw.ToString(), "competencyId", welding, "isRoot", "No"));
                Assert.Equal("0", admin.Post("/Competency/IsMandatory", "frameworkId", fw.ToString(), "competencyId", welding, "isRoot", "No"));
                // A root with no evidence gives an empty string rather than "invalid".
                Assert.Equal("", admin.Post("/Competency/EvidenceItems", "frameworkId", fw.ToString(), "competencyId", App.RootId(fw).ToString(), "isRoot", "Yes"));
            }
        }

        [Fact]
        public void TargetsReachChildrenAndThresholdsAreCheckedAndInherited()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                var tech = AddCategory(admin, fw, App.RootId(fw).ToString(), "Aims");
                var welding = AddCompetence(admin, fw, tech, "Bolt");
                // A target on a category is also written to its existing children, as the next row
                // check shows.
                Press(admin, fw, "Save Target", "competencyId", tech, "ddTarget", "3");
                Assert.Equal(3, _app.Scalar("SELECT Target FROM TargetCriterias WHERE CompetencyId = @id", new Guid(welding)));
                Assert.Equal("3", admin.Post("/Competency/GetTarget", "frameworkId", fw.ToString(), "competencyId", welding, "isRoot", "No"));
                // A second target replaces the first rather than adding a row, and the child reads
                // the new value.
                Press(admin, fw, "Save Target", "competencyId", tech, "ddTarget", "2");
                Assert.Equal(1L, Count("SELECT count(*) FROM TargetCriterias WHERE CompetencyId = @id", tech));
                Assert.Equal("2", admin.Post("/Competency/GetTarget", "frameworkId", fw.ToString(), "competencyId", welding, "isRoot", "No"));
                // A new child starts with the target it would inherit.
                var glue = AddCompetence(admin, fw, tech, "Glue");
                Assert.Equal(2, _app.Scalar("SELECT Target FROM TargetCriterias WHERE CompetencyId = @id", new Guid(glue)));

                // Valid because high is above low; the child then reads both values through
                // inheritance.
                Press(admin, fw, "Update threshold", "competencyId", tech, "tbHigh", "4", "tbLow", "2");
                Assert.Equal("4", admin.Post("/Competency/GetThreshold", "type", "high", "competencyId", welding));
                Assert.Equal("2", admin.Post("/Competency/GetThreshold", "type", "low", "competencyId", welding));
                // The root has no threshold of its own and no ancestor, so it reads "0".
                Assert.Equal("0", admin.Post("/Competency/GetThreshold", "type", "high", "competencyId", App.RootId(fw).ToString()));

                // High equal to low is rejected. The redirect flags the error and the earlier row
                // stays as the only one.
                var page = Press(admin, fw, "Update threshold", "competencyId", tech, "tbHigh", "2", "tbLow", "2");
                Assert.Contains("tresholdError=true", admin.LastUrl);
                Assert.Contains("The threshold was not saved", page);
                Assert.Equal(1L, Count("SELECT count(*) FROM Thresholds WHERE CompetencyId = @id", tech));
                // An empty low value is rejected too, and the stored high stays 4.
                Press(admin, fw, "Update threshold", "competencyId", tech, "tbHigh", "3", "tbLow", "");
                Assert.Contains("tresholdError=true", admin.LastUrl);
                Assert.Equal("4", admin.Post("/Competency/GetThreshold", "type", "high", "competencyId", welding));
            }
        }

        [Fact]
        public void AjaxDeleteRemovesCriteriaEvidenceAndAllDescendants()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                var top = AddCategory(admin, fw, App.RootId(fw).ToString(), "Top");
                var mid = AddCategory(admin, fw, top, "Mid");
                var leaf = AddCompetence(admin, fw, mid, "Leaf");
                // Criteria and evidence on several levels of the subtree, so the delete below must
                // clear them all.
                Press(admin, fw, "Update Level 1", "competencyId", top, "level1", "Top text");
                Press(admin, fw, "Update Level 2", "competencyId", leaf, "level2", "Leaf text");
                Press(admin, fw, "Save evidence", "evidencecompetencyId", top, "deCb", "Journal", "ddMandatory", "0");
                Press(admin, fw, "Save evidence", "evidencecompetencyId", leaf, "deCb", "Learner", "ddMandatory", "0");
                // A root target gives something for the cache check after the delete.
                Press(admin, fw, "Save Target", "competencyId", App.RootId(fw).ToString(), "ddTarget", "2");

                // id names the framework to return to. The redirect carries updateTree=false.
                Ajax(admin, fw, "Delete", "compId", top, "id", fw.ToString());
                Assert.Equal("/Competency/Index/" + fw + "?hasChanged=false&updateTree=false", admin.LastUrl);

                // Every descendant goes, with its evidence, not only the node that was named.
                foreach (var id in new[] { top, mid, leaf })
                {
                    Assert.Equal(0L, Count("SELECT count(*) FROM Competencies WHERE Id = @id", id));
                    Assert.Equal(0L, Count("SELECT count(*) FROM EvidenceItems WHERE PrimaryObjectId = @id", id));
                }
                Assert.Equal(0L, Count("SELECT count(*) FROM AssessmentCriterias WHERE CompetencyId = @id", top));
                // The session cache the delete leaves behind still answers, and left-over
                // texts of deleted nodes do not break the colour lookup.
                Assert.Equal("2", admin.Post("/Competency/GetTarget", "frameworkId", fw.ToString(), "competencyId", App.RootId(fw).ToString(), "isRoot", "Yes"));
                Assert.Equal("NoneAllocated", admin.Post("/Competency/Colour", "frameworkId", fw.ToString(), "level", "2", "competencyId", App.RootId(fw).ToString()));
            }
        }

        [Fact]
        public void AjaxMoveAndDeleteWithoutTheTokenChangeNothing()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                var tech = AddCategory(admin, fw, App.RootId(fw).ToString(), "Kept");
                var other = AddCategory(admin, fw, App.RootId(fw).ToString(), "Elsewhere");
                var leaf = AddCompetence(admin, fw, tech, "Stays");
                // Plain Post sends no antiforgery token, so neither the move nor the delete may
                // take effect.
                admin.Post("/Competency/Update", "compId", leaf, "parentId", other, "competency", "true");
                admin.Post("/Competency/Delete", "compId", tech, "id", fw.ToString());
                // The leaf still sits under tech, and tech still exists.
                Assert.Equal(tech, _app.Scalar("SELECT ParentId FROM Competencies WHERE Id = @id", new Guid(leaf)).ToString());
                Assert.Equal(1L, Count("SELECT count(*) FROM Competencies WHERE Id = @id", tech));
            }
        }

        [Fact]
        public void PublishAndArchiveLockTheTree()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                // A Draft framework's root is editable.
                Assert.Equal("true", admin.Post("/Competency/IsEditable", "compId", App.RootId(fw).ToString(), "frameworkId", fw.ToString()));
                Assert.Contains("status Published", Press(admin, fw, "Publish Framework"));
                // The status is stored as the enum's integer value.
                Assert.Equal((int)FrameworkTemplate.FrameworkStatus.Published, _app.Scalar("SELECT Status FROM FrameworkTemplates WHERE Id = @id", fw));
                Assert.Equal("false", admin.Post("/Competency/IsEditable", "compId", App.RootId(fw).ToString(), "frameworkId", fw.ToString()));
                Assert.Contains("status Archived", Press(admin, fw, "Archive Framework"));
                Assert.Equal("false", admin.Post("/Competency/IsEditable", "compId", App.RootId(fw).ToString(), "frameworkId", fw.ToString()));
            }
            using (var employer = new Client(_app, "employer"))
            {
                // A user signed in as employer sees the editor without the publish control.
                Assert.DoesNotContain("Publish Framework", employer.Get("/Competency/Index/" + fw));
            }
        }

        [Fact]
        public void EachEntryActionRendersPostsAndReportsOnItsOwnPage()
        {
            var fw = App.SaveFramework("Editor " + _suffix).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                // Each entry action must serve the same editor and return to itself after a post.
                foreach (var action in new[] { "Index", "IndexIndividual", "IndexTask", "IndexJobRole", "IndexCopy" })
                {
                    var page = admin.Get("/Competency/" + action + "/" + fw);
                    Assert.Contains("value=\"Publish Framework\"", page);
                    // The default colour and the level 4 button show the page was built from
                    // MaxLevel 4.
                    Assert.Contains("data-default=\"#cce5ff\"", page);
                    Assert.Contains("value=\"Update Level 4\"", page);

                    // The root renamed through this entry action; the redirect must stay on the
                    // same action.
                    page = Press(admin, action, fw, "Save", "competencyId", App.RootId(fw).ToString(), "txtName", action + _suffix, "Category", Technical);
                    Assert.StartsWith("/Competency/" + action + "/" + fw, admin.LastUrl);
                    Assert.Contains("<summary>" + action + _suffix + "</summary>", page);
                    // IndexTask reports success with its own short message.
                    Assert.Contains(action == "IndexTask" ? "<p class=\"message\">Saved.</p>" : "The changes were saved.", page);

                    // A valid threshold first, then an invalid one, which must leave High at 5.
                    Press(admin, action, fw, "Update threshold", "competencyId", Id(action), "tbHigh", "5", "tbLow", "1");
                    page = Press(admin, action, fw, "Update threshold", "competencyId", Id(action), "tbHigh", "1", "tbLow", "3");
                    Assert.StartsWith("/Competency/" + action + "/" + fw, admin.LastUrl);
                    Assert.Contains("The threshold was not saved", page);
                    Assert.Equal(5, _app.Scalar("SELECT High FROM Thresholds WHERE CompetencyId = @id", new Guid(Id(action))));
                }

                // An unknown framework on IndexTask redirects to the site root.
                admin.Get("/Competency/IndexTask/" + Guid.NewGuid());
                Assert.Equal("/", admin.LastUrl);
            }

            // Evidence saved through Index on an Individual framework goes back to IndexIndividual.
            var individual = App.SaveFramework("Editor " + _suffix, type: FrameworkTemplate.FrameworkType.Individual).Id.Value;
            using (var admin = new Client(_app, "admin"))
            {
                Press(admin, individual, "Save evidence", "evidencecompetencyId", App.RootId(individual).ToString(), "deCb", "Journal", "ddMandatory", "0");
                // The redirect carries Success=false together with updated=true.
                Assert.Equal("/Competency/IndexIndividual/" + individual + "?Success=false&updated=true", admin.LastUrl);
            }
        }
    }
}

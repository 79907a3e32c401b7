/*
 * Drives the framework list page through signed-in HTTP clients and then checks the database. Each
 * test seeds frameworks with the helpers below, requests Version, Archive, Delete or the list
 * itself, and reads rows back through the shared App fixture's Scalar. Framework builds the same
 * shape of data that Create leaves behind: the template row, a version-1 Versioning row and an
 * ownership link. The actions under test therefore meet data like a real framework's. All tests
 * share one database through the App collection, so they filter the list by unique names with
 * searchString instead of relying on an empty table.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SYNEMEX.Data;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.Database.DAO.Components.Organisations.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Versioning.Dao;
using SYNEMEX.PDL.Versioning.Domain;
using Xunit;

namespace FrameworkManager.Tests
{
    /// <summary>The list page's Version, Archive and Delete links, and the rules of the list.</summary>
    [Collection("App")]
    public class ListActionTests
    {
        /// <summary>
        /// Fixed organisation ids that the signed-in test users are judged against: the list tests
        /// expect employer to see HeadOffice rows, and user to see NorthBranch rows but not
        /// HeadOffice's.
        /// </summary>
        private static readonly Guid HeadOffice = new Guid("10000000-0000-0000-0000-000000000001");
        private static readonly Guid NorthBranch = new Guid("10000000-0000-0000-0000-000000000002");
        private static readonly Guid OtherCompany = new Guid("10000000-0000-0000-0000-000000000003");
        /// <summary>
        /// Author and CreatedBy on every seeded row; the Version test expects its copy's author to
        /// be the requesting user, employer, rather than this id.
        /// </summary>
        private static readonly Guid Admin = new Guid("20000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Category given to the section competency, which the Version test expects on the
        /// section's copy.
        /// </summary>
        private static readonly Guid Technical = new Guid("70000000-0000-0000-0000-000000000001");
        private static readonly FrameworkManagerDao Dao = new FrameworkManagerDao();
        private readonly App _app;

        /// <summary>
        /// xUnit hands every test class in the App collection the same fixture instance, and tests
        /// in one collection don't run in parallel, so the shared database sees one test at a time.
        /// </summary>
        public ListActionTests(App app)
        {
            _app = app;
        }

        /// <summary>A framework as Create leaves it: version 1 row and ownership link.</summary>
        private static FrameworkTemplate Framework(string name, Guid organisation,
            FrameworkTemplate.FrameworkStatus status = FrameworkTemplate.FrameworkStatus.Draft, bool master = false, DateTime? expiry = null)
        {
            // SaveFramework also leaves a root competency whose ParentId is the framework id; the
            // Versioning row and ownership link that Create would add are written here by hand.
            var fw = App.SaveFramework(name, status, organisation, master, expiry, author: Admin);
            // Version 1 names itself as its source; the Version test expects the copy's row to
            // name this framework as source with version 2, and Delete is expected to remove this
            // row.
            new VersioningContext().SaveVersion(new Versioning
            {
                ObjectId = fw.Id.Value, SourceObjectId = fw.Id.Value, Version = 1,
                Status = Versioning.VersionStatus.Current, Created = DateTime.Now, CreatedBy = Admin
            });
            // Ownership link; Delete must remove it, and Version must give the copy a link to the
            // same organisation.
            DB.Insert(new OrganisationFramework { FrameworkId = fw.Id.Value, OrganisationId = organisation, CreatedBy = Admin, CreatedOn = DateTime.Now });
            return fw;
        }

        /// <summary>
        /// Adds a competency under parent, in parent's framework, with one assessment text at the
        /// given level; without a colour, HexColour stays null.
        /// </summary>
        private static Competency Child(Competency parent, string name, Guid? category, int level, string text, string colour = null)
        {
            var c = App.SaveCompetency(parent.Framework, parent.Id, name, category);
            Dao.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = c.Id.Value, Level = level, Text = text, HexColour = colour, Updated = DateTimeOffset.Now });
            return c;
        }

        /// <summary>
        /// Target row keyed by competency, with the framework id as ObjectId; the Version test
        /// expects the copy's target to carry the new framework id instead.
        /// </summary>
        private static void Target(Competency c, int target)
        {
            Dao.SaveTargetCriteria(new TargetCriteria { CompetencyId = c.Id.Value, ObjectId = c.Framework, Target = target, Updated = DateTimeOffset.Now });
        }

        /// <summary>
        /// Scalar returns a boxed value whose type depends on the query (count(*) gives bigint), so
        /// it is widened to long; the same helper also reads Status values, not only counts.
        /// </summary>
        private long Count(string sql, object id)
        {
            return Convert.ToInt64(_app.Scalar(sql, id));
        }

        /// <summary>
        /// Convert.ToString gives an empty string for null or a database NULL, so a query that
        /// finds no row compares as "" instead of throwing.
        /// </summary>
        private string Text(string sql, object id)
        {
            return Convert.ToString(_app.Scalar(sql, id));
        }

        [Fact]
        public void VersionCopiesFrameworkAndTreeAndOpensEdit()
        {
            var fw = Framework("Pipe welding", HeadOffice);
            // The framework's only top-level competency is the root that SaveFramework created;
            // criteria, target and evidence go on it directly.
            var root = Dao.GetCompetenciesByParentIdAsList(fw.Id.Value)[0];
            // i runs from 0 to 4 inclusive, giving five level texts, which is the count later
            // expected on the new root.
            for (var i = 0; i <= 4; i++)
                Dao.SaveAssessmentCriteria(new AssessmentCriteria { CompetencyId = root.Id.Value, Level = i, Text = "Root " + i, Updated = DateTimeOffset.Now });
            Target(root, 2);
            // Journal evidence tied to the root, and to the framework through SecondaryObjectId.
            new EvidenceManagerContext().SaveEvidenceItem(new EvidenceItem
            {
                PrimaryObjectId = root.Id.Value, SecondaryObjectId = fw.Id, EvidenceType = EvidenceItem.EvidenceObjectType.Journal, Active = true, Updated = DateTime.UtcNow
            });
            // Section: a Technical category, one level-1 text with a colour, and target 3, which
            // the leaf has no target of its own to override in the copy.
            var section = Child(root, "Technical skills", Technical, 1, "Knows the tools", "#ff0000");
            Target(section, 3);
            var leaf = Child(section, "Arc welding", null, 2, "Welds a seam");

            using (var client = new Client(_app, "employer"))
            {
                // Version answers by redirecting to the edit page of the copy, and the copy's id
                // is the tail of that URL.
                client.Get("/Index/Version/" + fw.Id);
                Assert.StartsWith("/Edit/Index/", client.LastUrl);
                var id = new Guid(client.LastUrl.Substring("/Edit/Index/".Length));

                // The copy keeps the name and organisation, gets status 7 and version 2, points
                // back through OriginalFramework, and is authored by the requesting user.
                Assert.Equal("Pipe welding|7|2|" + fw.Id + "|" + HeadOffice + "|employer",
                    Text("SELECT f.Name || '|' || f.Status || '|' || f.Version || '|' || f.OriginalFramework || '|' || f.Organisation || '|' || u.UserName FROM FrameworkTemplates f JOIN Users u ON u.Id = f.Author WHERE f.Id = @id", id));
                // The copy's own Versioning row: version 2, status 5, with the original as its
                // source.
                Assert.Equal("2|5|" + fw.Id, Text("SELECT Version || '|' || Status || '|' || SourceObjectId FROM Versionings WHERE ObjectId = @id", id));
                Assert.Equal(1L, _app.Scalar("SELECT count(*) FROM OrganisationFrameworks WHERE FrameworkId = @id AND OrganisationId = @p1", id, HeadOffice));

                // Root: old root's texts and target, plus Competency and Objective evidence.
                var newRoot = Text("SELECT Id FROM Competencies WHERE ParentId = @id", id);
                // newRoot came back as text, so each query casts the parameter with ::uuid.
                Assert.Equal(5, Count("SELECT count(*) FROM AssessmentCriterias WHERE CompetencyId = @id::uuid", newRoot));
                Assert.Equal("2", Text("SELECT string_agg(Target::text, ',') FROM TargetCriterias WHERE CompetencyId = @id::uuid", newRoot));
                Assert.Equal("2,4", Text("SELECT string_agg(EvidenceType::text, ',' ORDER BY EvidenceType) FROM EvidenceItems WHERE PrimaryObjectId = @id::uuid", newRoot));

                // Section: own text, colour and target; evidence from the old root.
                var newSection = Text("SELECT Id FROM Competencies WHERE ParentId = @id::uuid", newRoot);
                // A row comes back only if every join matches; the string expects RelationshipId
                // to name the old section and the target's ObjectId to be the new framework.
                Assert.Equal("Technical skills|" + Technical + "|" + section.Id + "|1:Knows the tools:#ff0000|3|0|" + id,
                    Text("SELECT c.Name || '|' || c.Category || '|' || c.RelationshipId || '|' || a.Level || ':' || a.Text || ':' || a.HexColour || '|' || t.Target || '|' || e.EvidenceType || '|' || t.ObjectId" +
                         " FROM Competencies c JOIN AssessmentCriterias a ON a.CompetencyId = c.Id JOIN TargetCriterias t ON t.CompetencyId = c.Id JOIN EvidenceItems e ON e.PrimaryObjectId = c.Id AND e.SecondaryObjectId = c.Framework WHERE c.Id = @id::uuid", newSection));

                // Leaf: own text; target inherited from the section.
                Assert.Equal("Arc welding|" + leaf.Id + "|2:Welds a seam|3",
                    Text("SELECT c.Name || '|' || c.RelationshipId || '|' || a.Level || ':' || a.Text || '|' || t.Target" +
                         " FROM Competencies c JOIN AssessmentCriterias a ON a.CompetencyId = c.Id JOIN TargetCriterias t ON t.CompetencyId = c.Id WHERE c.ParentId = @id::uuid", newSection));
                // Root, section and leaf make three rows, so nothing beyond the tree was copied.
                Assert.Equal(3, Count("SELECT count(*) FROM Competencies WHERE Framework = @id", id));
            }
        }

        [Fact]
        public void ArchiveHidesFrameworkUntilArchivedAreShown()
        {
            var fw = Framework("Scaffold checks", HeadOffice);
            using (var employer = new Client(_app, "employer"))
            {
                // Archive is a GET that redirects to the list with Updated=true, and that page's
                // banner is checked.
                var page = employer.Get("/Index/Archive/" + fw.Id);
                Assert.Equal("/?Updated=true", employer.LastUrl);
                Assert.Contains("The framework was updated.", page);
                // A plain search leaves archived frameworks out; cbArchived=true lists them with
                // the status text Archived.
                Assert.DoesNotContain("<td>Scaffold checks</td>", employer.Get("/Index/Index?searchString=Scaffold+checks"));
                Assert.Contains("<td>Archived</td>", employer.Get("/Index/Index?searchString=Scaffold+checks&cbArchived=true"));
            }
            // Count widens Status too: 3 is expected on both the template and its Versioning row.
            Assert.Equal(3, Count("SELECT Status FROM FrameworkTemplates WHERE Id = @id", fw.Id));
            Assert.Equal(3, Count("SELECT Status FROM Versionings WHERE ObjectId = @id", fw.Id));
        }

        [Fact]
        public void DeleteRemovesFrameworkWithVersionRowsAndLinkAndSaysSo()
        {
            var fw = Framework("Crane signals", HeadOffice);
            // A later version that names it as its source.
            new VersioningContext().SaveVersion(new Versioning
            {
                ObjectId = Guid.NewGuid(), SourceObjectId = fw.Id.Value, Version = 2, Status = Versioning.VersionStatus.Published, Created = DateTime.Now, CreatedBy = Admin
            });
            using (var employer = new Client(_app, "employer"))
            {
                // An empty form is posted; the redirect carries Deleted=true, and only the deleted
                // banner shows, never the saved one.
                var page = employer.Post("/Index/Delete/" + fw.Id, new Dictionary<string, string>(), true, "/Index/Index?searchString=Crane+signals");
                Assert.Equal("/?Deleted=true", employer.LastUrl);
                Assert.Contains("The framework was deleted.", page);
                Assert.DoesNotContain("The framework was saved.", page);
                // Even with archived frameworks shown, the name no longer appears.
                Assert.DoesNotContain("<td>Crane signals</td>", employer.Get("/Index/Index?searchString=Crane+signals&cbArchived=true"));
            }
            Assert.Equal(0, Count("SELECT count(*) FROM FrameworkTemplates WHERE Id = @id", fw.Id));
            Assert.Equal(0, Count("SELECT count(*) FROM Competencies WHERE Framework = @id", fw.Id));
            // Matching on SourceObjectId as well checks that the later version's row naming this
            // framework is removed too.
            Assert.Equal(0, Count("SELECT count(*) FROM Versionings WHERE ObjectId = @id OR SourceObjectId = @id", fw.Id));
            Assert.Equal(0, Count("SELECT count(*) FROM OrganisationFrameworks WHERE FrameworkId = @id", fw.Id));
        }

        [Fact]
        public void OtherOrganisationMayNotVersionArchiveOrDeleteAndDeleteTakesNoGet()
        {
            var fw = Framework("Forklift checks", HeadOffice);
            using (var other = new Client(_app, "other"))
            using (var employer = new Client(_app, "employer"))
            {
                // Version requested by the other organisation must create no framework with this
                // one as its OriginalFramework.
                other.Get("/Index/Version/" + fw.Id);
                Assert.Equal(0, Count("SELECT count(*) FROM FrameworkTemplates WHERE OriginalFramework = @id", fw.Id));
                other.Get("/Index/Archive/" + fw.Id);
                // Archive and Delete from the other organisation both end on the site root.
                Assert.Equal("/", other.LastUrl);
                other.Post("/Index/Delete/" + fw.Id, new Dictionary<string, string>(), true, "/Create/Index");
                Assert.Equal("/", other.LastUrl);
                // Delete only answers POST, so a GET gets 404 even from the owner.
                Assert.Equal(HttpStatusCode.NotFound, employer.Status("/Index/Delete/" + fw.Id));
            }
            // "0" is the Draft status that Framework saved, and Text would give "" for a missing
            // row, so this checks that the row both survives and is unchanged.
            Assert.Equal("0", Text("SELECT Status FROM FrameworkTemplates WHERE Id = @id", fw.Id));
        }

        [Fact]
        public void NonAdminSeesPublishedMastersAndOwnOrganisationWithChildren()
        {
            // Seven frameworks share the "Rule " prefix and vary by organisation, status and
            // master flag, so one search lists them all.
            Framework("Rule own draft", HeadOffice);
            Framework("Rule branch draft", NorthBranch);
            Framework("Rule own archived", HeadOffice, FrameworkTemplate.FrameworkStatus.Archived);
            Framework("Rule own master", HeadOffice, FrameworkTemplate.FrameworkStatus.Published, true);
            Framework("Rule other master", OtherCompany, FrameworkTemplate.FrameworkStatus.Published, true);
            Framework("Rule other unpublished master", OtherCompany, FrameworkTemplate.FrameworkStatus.Draft, true);
            Framework("Rule other draft", OtherCompany);

            using (var employer = new Client(_app, "employer"))
            using (var user = new Client(_app, "user"))
            using (var admin = new Client(_app, "admin"))
            {
                // For HeadOffice's employer, the own draft, the branch draft and another company's
                // published master are listed.
                var page = employer.Get("/Index/Index?searchString=Rule+");
                Assert.Contains("Rule own draft", page);
                Assert.Contains("Rule branch draft", page);
                Assert.Contains("Rule other master", page);
                // Archived frameworks stay hidden until cbArchived is set, and another company's
                // master shows only once it is published.
                Assert.DoesNotContain("Rule own archived", page);
                Assert.DoesNotContain("Rule other unpublished master", page);
                Assert.DoesNotContain("Rule other draft", page);
                // A published master of the own organisation is listed once (name and description).
                Assert.Equal(2, page.Split(new[] { "Rule own master" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("Rule own archived", employer.Get("/Index/Index?searchString=Rule+&cbArchived=true"));

                // The branch's user sees the branch, not its parent.
                page = user.Get("/Index/Index?searchString=Rule+");
                Assert.Contains("Rule branch draft", page);
                Assert.Contains("Rule other master", page);
                Assert.DoesNotContain("Rule own draft", page);
                // This user's page shows no Delete link.
                Assert.DoesNotContain("Index/Delete", page);

                // Admin also sees another company's plain draft.
                Assert.Contains("Rule other draft", admin.Get("/Index/Index?searchString=Rule+"));
            }
        }

        [Fact]
        public void ExpiredFrameworksAreMarkedOnFirstListOfSession()
        {
            // Both are published; one expired yesterday and the other expires tomorrow.
            var past = Framework("Expiry past", HeadOffice, FrameworkTemplate.FrameworkStatus.Published, expiry: DateTime.Now.AddDays(-1));
            var future = Framework("Expiry future", HeadOffice, FrameworkTemplate.FrameworkStatus.Published, expiry: DateTime.Now.AddDays(1));
            using (var admin = new Client(_app, "admin"))
            {
                // The session's first list writes status 6 on the expired framework and leaves 2
                // on the other.
                Assert.Contains("<td>Expired</td>", admin.Get("/Index/Index?searchString=Expiry+past"));
                Assert.Equal(6, Count("SELECT Status FROM FrameworkTemplates WHERE Id = @id", past.Id));
                Assert.Equal(2, Count("SELECT Status FROM FrameworkTemplates WHERE Id = @id", future.Id));

                // Checked once a session: a later expiry shows only in a new session.
                _app.Scalar("UPDATE FrameworkTemplates SET ExpiryDate = now() - interval '1 hour' WHERE Id = @id", future.Id);
                admin.Get("/Index/Index");
                // Same session, so the now-expired framework keeps status 2.
                Assert.Equal(2, Count("SELECT Status FROM FrameworkTemplates WHERE Id = @id", future.Id));
            }
            // A new client starts a new session, which runs the expiry check and marks the
            // framework.
            using (var employer = new Client(_app, "employer"))
            {
                Assert.Contains("<td>Expired</td>", employer.Get("/Index/Index?searchString=Expiry+future"));
            }
            Assert.Equal(6, Count("SELECT Status FROM FrameworkTemplates WHERE Id = @id", future.Id));
        }
    }
}

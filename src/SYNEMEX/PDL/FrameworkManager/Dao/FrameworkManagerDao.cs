/*
 * Every call opens its own connection through DB, so separate calls share no transaction. The
 * IQueryable variants only wrap a list that is already loaded. Competencies belong to a framework
 * through Framework, the root's ParentId is the framework's Id, and children point at their
 * parent's Id. Level texts, targets and thresholds hang off a competency through CompetencyId. A
 * framework must be saved before its competencies, because saving gives it the Id they reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using log4net;
using SYNEMEX.Data;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;

namespace SYNEMEX.PDL.FrameworkManager.Dao
{
    /// <summary>
    /// Reads and writes frameworks, their competency trees, level texts, targets, thresholds and
    /// the system defaults. Get...AsList methods return lists, the other queries IQueryables, and
    /// single lookups null when nothing is found.
    /// </summary>
    public class FrameworkManagerDao
    {
        public FrameworkManagerDao()
        {
        }

        /// <summary>
        /// Both arguments are ignored and the instance keeps no state, so this behaves exactly like
        /// the parameterless constructor.
        /// </summary>
        public FrameworkManagerDao(SYNEMEXContext context, ILog logger)
        {
        }

        #region Frameworks

        public FrameworkTemplate GetFrameworkTemplateById(Guid id)
        {
            // Returns null when no row has this id.
            return DB.GetById<FrameworkTemplate>(id);
        }

        /// <param name="archived">false leaves archived frameworks out</param>
        public List<FrameworkTemplate> GetAllFrameworkTemplatesAsList(bool archived = true)
        {
            // With archived true, the OR holds for every row and all frameworks come back. With
            // false, rows whose Status is Archived (stored as 3) fail both sides and are left out.
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE (Status <> @archivedStatus OR @archived) ORDER BY Name",
                new { archivedStatus = FrameworkTemplate.FrameworkStatus.Archived, archived });
        }

        /// <param name="archived">false leaves archived frameworks out</param>
        public IQueryable<FrameworkTemplate> GetFrameworkTemplatesByOrganisation(Guid organisationId, bool archived = true)
        {
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE Organisation = @organisationId AND (Status <> @archivedStatus OR @archived)",
                new { organisationId, archivedStatus = FrameworkTemplate.FrameworkStatus.Archived, archived }).AsQueryable();
        }

        public IQueryable<FrameworkTemplate> GetAllPublishedMasterFrameworkTemplates()
        {
            return GetAllPublishedMasterFrameworkTemplatesAsList().AsQueryable();
        }

        public List<FrameworkTemplate> GetAllPublishedMasterFrameworkTemplatesAsList()
        {
            // The anonymous object takes the member's own name, so the SQL parameter is
            // @Published. Master is a bool column and is tested directly.
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE Master AND Status = @Published",
                new { FrameworkTemplate.FrameworkStatus.Published });
        }

        public List<FrameworkTemplate> GetFrameworkTemplatesByPublishedOrganisationAsList(Guid organisationId)
        {
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE Organisation = @organisationId AND Status = @Published",
                new { organisationId, FrameworkTemplate.FrameworkStatus.Published });
        }

        public List<FrameworkTemplate> GetFrameworkTemplatesByStatusAsList(FrameworkTemplate.FrameworkStatus status)
        {
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE Status = @status", new { status });
        }

        /// <summary>The organisation's default frameworks.</summary>
        public List<FrameworkTemplate> GetFrameworkDefaultAsList(Guid organisationId)
        {
            // Quoted because default is reserved in PostgreSQL. The quoted lowercase name matches
            // the column names that DB.Insert and DB.Update use.
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE Organisation = @organisationId AND \"default\"",
                new { organisationId });
        }

        /// <summary>Every framework of the job role.</summary>
        public List<FrameworkTemplate> GetAllFrameworkTemplatesByJobRoleAsList(Guid jobRoleId)
        {
            // Filters on TypeId alone, so frameworks of any Type and Status come back, archived
            // ones included.
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE TypeId = @jobRoleId", new { jobRoleId });
        }

        /// <summary>The job role's frameworks of type JobRole, every version.</summary>
        public List<FrameworkTemplate> GetFrameworkTemplatesAssessmentByJobRoleAsList(Guid jobRoleId)
        {
            return GetFrameworksOfType(jobRoleId, FrameworkTemplate.FrameworkType.JobRole, true);
        }

        /// <summary>The job role's frameworks of type JobRole that are not archived.</summary>
        public List<FrameworkTemplate> GetFrameworkTemplatesByJobRoleAsList(Guid jobRoleId)
        {
            return GetFrameworksOfType(jobRoleId, FrameworkTemplate.FrameworkType.JobRole, false);
        }

        /// <summary>Every framework of the task: a task's id stands in TypeId as a job role's does.</summary>
        public List<FrameworkTemplate> GetAllFrameworkTemplatesByTaskAsList(Guid taskId)
        {
            // No Type filter applies here, unlike the Assessment variant, so a framework of any
            // type with this TypeId is returned.
            return GetAllFrameworkTemplatesByJobRoleAsList(taskId);
        }

        public List<FrameworkTemplate> GetFrameworkTemplatesAssessmentByTaskAsList(Guid taskId)
        {
            return GetFrameworksOfType(taskId, FrameworkTemplate.FrameworkType.Task, true);
        }

        private static List<FrameworkTemplate> GetFrameworksOfType(Guid typeId, FrameworkTemplate.FrameworkType type, bool archived)
        {
            // Example: GetFrameworkTemplatesByJobRoleAsList passes JobRole and false, so a JobRole
            // framework with this TypeId that is Published is returned and an Archived one is not.
            // Passing true returns both.
            return DB.Query<FrameworkTemplate>("SELECT * FROM FrameworkTemplates WHERE TypeId = @typeId AND Type = @type AND (Status <> @archivedStatus OR @archived)",
                new { typeId, type, archivedStatus = FrameworkTemplate.FrameworkStatus.Archived, archived });
        }

        /// <summary>
        /// The framework with its competencies, each with its level texts and targets: the data
        /// that FrameworkContent resolves texts and targets from.
        /// </summary>
        public IQueryable<FrameworkTemplate> GetAllFrameworkTemplateObject(Guid frameworkId)
        {
            return GetAllFrameworkTemplateObjectAsList(frameworkId).AsQueryable();
        }

        public List<FrameworkTemplate> GetAllFrameworkTemplateObjectAsList(Guid frameworkId)
        {
            var framework = GetFrameworkTemplateById(frameworkId);
            // A missing framework gives an empty list, not null.
            if (framework == null)
            {
                return new List<FrameworkTemplate>();
            }
            framework.Competencies = GetCompetenciesByFrameworkAsList(frameworkId);
            // Level texts and targets for the whole framework are read in two joined queries and
            // then shared out in memory, so there are four queries however many competencies there
            // are. ORDER BY Level carries through Where, so each competency's texts run from the
            // lowest level up.
            var criteria = DB.Query<AssessmentCriteria>("SELECT a.* FROM AssessmentCriterias a JOIN Competencies c ON c.Id = a.CompetencyId WHERE c.Framework = @frameworkId ORDER BY a.Level", new { frameworkId });
            var targets = DB.Query<TargetCriteria>("SELECT t.* FROM TargetCriterias t JOIN Competencies c ON c.Id = t.CompetencyId WHERE c.Framework = @frameworkId", new { frameworkId });
            foreach (var competency in framework.Competencies)
            {
                // Id is nullable and CompetencyId is not. The lifted comparison is false for a
                // null Id, which leaves that competency with empty lists.
                competency.AssessmentCriterias = criteria.Where(a => a.CompetencyId == competency.Id).ToList();
                competency.TargetCriterias = targets.Where(t => t.CompetencyId == competency.Id).ToList();
            }
            return new List<FrameworkTemplate> { framework };
        }

        /// <summary>Saves a new framework, gives it its Id and creates its root competency.</summary>
        public FrameworkTemplate SaveFrameworkTemplate(FrameworkTemplate template)
        {
            // Insert has to run first, because it assigns the Id. The root competency then takes
            // that Id as both its Framework and its ParentId, and that is what marks it as the
            // root in CompetencyHtml.
            DB.Insert(template);
            SaveCompetency(new Competency
            {
                Name = template.Name,
                Description = template.Description,
                Framework = template.Id.Value,
                ParentId = template.Id
            });
            return template;
        }

        public void UpdateFrameworkTemplate(FrameworkTemplate template, SYNEMEXContext context = null)
        {
            // The context is ignored. Update writes every column except Id from this object, so a
            // field left unset on it overwrites the stored value.
            DB.Update(template);
        }

        /// <summary>Deletes the framework with its competencies and everything they hold.</summary>
        public void DeleteFrameworkTemplate(FrameworkTemplate template)
        {
            // Rows that reach their competencies through a subquery on Competencies are deleted
            // before Competencies itself. In the opposite order the subqueries would match nothing
            // and those rows would remain. Evidence items are matched on SecondaryObjectId, and
            // the framework row is deleted last.
            DB.Execute("DELETE FROM AssessmentCriterias WHERE CompetencyId IN (SELECT Id FROM Competencies WHERE Framework = @Id);" +
                       "DELETE FROM TargetCriterias WHERE CompetencyId IN (SELECT Id FROM Competencies WHERE Framework = @Id);" +
                       "DELETE FROM Thresholds WHERE CompetencyId IN (SELECT Id FROM Competencies WHERE Framework = @Id);" +
                       "DELETE FROM EvidenceItems WHERE SecondaryObjectId = @Id;" +
                       "DELETE FROM Competencies WHERE Framework = @Id;" +
                       "DELETE FROM FrameworkTemplates WHERE Id = @Id", new { template.Id });
        }

        #endregion

        #region Competencies

        public Competency GetCompetencyById(Guid id)
        {
            return DB.GetById<Competency>(id);
        }

        /// <summary>The children of a competency, or the root competencies of a framework.</summary>
        public IQueryable<Competency> GetCompetenciesByParentId(Guid parentId)
        {
            return GetCompetenciesByParentIdAsList(parentId).AsQueryable();
        }

        public List<Competency> GetCompetenciesByParentIdAsList(Guid parentId)
        {
            // Passing a framework's Id returns its root, since the root's ParentId is the
            // framework Id. Results are sorted by name.
            return DB.Query<Competency>("SELECT * FROM Competencies WHERE ParentId = @parentId ORDER BY Name", new { parentId });
        }

        public IQueryable<Competency> GetCompetenciesByFramework(Guid frameworkId)
        {
            return GetCompetenciesByFrameworkAsList(frameworkId).AsQueryable();
        }

        public List<Competency> GetCompetenciesByFrameworkAsList(Guid frameworkId)
        {
            // Loads the whole tree flat, sorted by name; the nesting comes only from ParentId.
            return DB.Query<Competency>("SELECT * FROM Competencies WHERE Framework = @frameworkId ORDER BY Name", new { frameworkId });
        }

        /// <summary>Saves a new competency and gives it its Id.</summary>
        public Competency SaveCompetency(Competency competency)
        {
            // Returns the same object, which now holds a new Id if it had none.
            return DB.Insert(competency);
        }

        public void UpdateCompetency(Competency competency)
        {
            DB.Update(competency);
        }

        public void DeleteCompetency(Competency competency)
        {
            // A single DELETE by Id on Competencies. This call does not remove child competencies,
            // level texts, targets or thresholds.
            DB.Delete(competency);
        }

        /// <summary>
        /// The framework's competency tree as nested lists in a ul with id='tree'. Each node's li
        /// carries its id, parent, category, description and type; collapsed renders the branches closed.
        /// </summary>
        public string CompetencyHtml(Guid frameworkId, bool collapsed = true)
        {
            var competencies = GetCompetenciesByFrameworkAsList(frameworkId);
            var html = new StringBuilder("<ul id='tree'>");
            // Starting from the framework's Id picks out the root. A competency whose ParentId
            // chain does not lead back to the root never appears in the output.
            AppendNodes(html, competencies, frameworkId, collapsed);
            return html.Append("</ul>").ToString();
        }

        private static void AppendNodes(StringBuilder html, List<Competency> competencies, Guid parentId, bool collapsed)
        {
            // Each level scans the full list, so a tree of n competencies takes about n×n checks.
            // Siblings keep the name order of the query.
            foreach (var node in competencies.Where(c => c.ParentId == parentId))
            {
                // Example: for framework F, the root with ParentId F gives Yes, and a child whose
                // ParentId is the root's Id gives No.
                var isRoot = node.ParentId == node.Framework;
                // Only Name and Description are HTML-encoded. A null Category or CompType prints
                // as an empty attribute, and collapsed false adds open so the branches start
                // expanded.
                html.AppendFormat("<li data-id='{0}' data-parent='{1}' data-category='{2}' data-root='{3}' data-description='{4}' data-type='{5}'><details{6}><summary>{7}</summary><ul>",
                    node.Id, node.ParentId, node.Category, isRoot ? "Yes" : "No", HttpUtility.HtmlEncode(node.Description),
                    node.CompType, collapsed ? "" : " open", HttpUtility.HtmlEncode(node.Name));
                // Recurses with this node as the parent. Value throws if a loaded row has no Id,
                // and a loop in the ParentId links would recurse without end.
                AppendNodes(html, competencies, node.Id.Value, collapsed);
                // Leaf nodes are left with an empty ul inside their details.
                html.Append("</ul></details></li>");
            }
        }

        #endregion

        #region Level texts, targets and thresholds

        /// <summary>Every level text whose competency exists, each with its Competency.</summary>
        public IQueryable<AssessmentCriteria> GetAllAssessmentCriteria()
        {
            // The inner join drops level texts whose CompetencyId matches no competency, so the
            // lookup below finds a competency for every row returned.
            var criteria = DB.Query<AssessmentCriteria>("SELECT a.* FROM AssessmentCriterias a JOIN Competencies c ON c.Id = a.CompetencyId");
            // Loads every competency of every framework. ToDictionary throws if a row has no Id or
            // two rows share one.
            var competencies = DB.Query<Competency>("SELECT * FROM Competencies").ToDictionary(c => c.Id.Value);
            foreach (var c in criteria)
            {
                Competency competency;
                // TryGetValue leaves competency null when it is absent, rather than throwing.
                competencies.TryGetValue(c.CompetencyId, out competency);
                c.Competency = competency;
            }
            return criteria.AsQueryable();
        }

        public List<AssessmentCriteria> GetAssessmentCriteriaByCompetencyAsList(Competency competency)
        {
            // Sorted by Level, lowest first.
            return DB.Query<AssessmentCriteria>("SELECT * FROM AssessmentCriterias WHERE CompetencyId = @Id ORDER BY Level", new { competency.Id });
        }

        public List<AssessmentCriteria> GetAssessmentCriteriaByCompetencylevelAsList(Competency competency, int level)
        {
            // Returns every matching row, or an empty list when the level has no text.
            return DB.Query<AssessmentCriteria>("SELECT * FROM AssessmentCriterias WHERE CompetencyId = @Id AND Level = @level", new { competency.Id, level });
        }

        public void SaveAssessmentCriteria(AssessmentCriteria criteria)
        {
            // Insert gives the row a new Id when it has none.
            DB.Insert(criteria);
        }

        public void DeleteAssessmentCriteria(AssessmentCriteria criteria)
        {
            DB.Delete(criteria);
        }

        public IQueryable<TargetCriteria> GetTargetCriteriaByCompetency(Competency competency)
        {
            return DB.Query<TargetCriteria>("SELECT * FROM TargetCriterias WHERE CompetencyId = @Id", new { competency.Id }).AsQueryable();
        }

        public List<TargetCriteria> GetTargetCriteriaByCompetencyAndObjectAsList(Competency competency, Guid objectId)
        {
            // Narrowed by both the competency and ObjectId. An empty list means no target is
            // stored for that pair.
            return DB.Query<TargetCriteria>("SELECT * FROM TargetCriterias WHERE CompetencyId = @Id AND ObjectId = @objectId", new { competency.Id, objectId });
        }

        public void SaveTargetCriteria(TargetCriteria target)
        {
            DB.Insert(target);
        }

        public void UpdateTargetCriteria(TargetCriteria target)
        {
            // Writes every column except Id, matched on Id.
            DB.Update(target);
        }

        public void DeleteTargetCriteria(TargetCriteria target)
        {
            DB.Delete(target);
        }

        public List<Threshold> GetThresholdByCompetencyAsList(Competency competency)
        {
            return DB.Query<Threshold>("SELECT * FROM Thresholds WHERE CompetencyId = @Id", new { competency.Id });
        }

        public void SaveThreshold(Threshold threshold)
        {
            DB.Insert(threshold);
        }

        public void DeleteThreshold(Threshold threshold)
        {
            DB.Delete(threshold);
        }

        #endregion

        #region System defaults, colours and styles

        public IQueryable<FrameworkDefault> GetFrameworkDefaultByLevel(int level)
        {
            return GetFrameworkDefaultByLevelAsList(level).AsQueryable();
        }

        public List<FrameworkDefault> GetFrameworkDefaultByLevelAsList(int level)
        {
            // Every default text for this level, or an empty list when none is set.
            return DB.Query<FrameworkDefault>("SELECT * FROM FrameworkDefaults WHERE Level = @level", new { level });
        }

        public void SaveFrameworkDefault(FrameworkDefault frameworkDefault)
        {
            DB.Insert(frameworkDefault);
        }

        public void DeleteAllFrameworkDefaults()
        {
            // Removes every row, with no filter.
            DB.Execute("DELETE FROM FrameworkDefaults");
        }

        public IQueryable<LevelDefault> GetAllLevelDefaults()
        {
            return GetAllLevelDefaultsAsList().AsQueryable();
        }

        public List<LevelDefault> GetAllLevelDefaultsAsList()
        {
            return DB.Query<LevelDefault>("SELECT * FROM LevelDefaults");
        }

        public void SaveLevelDefault(LevelDefault levelDefault)
        {
            DB.Insert(levelDefault);
        }

        public void DeleteAllLevelDefaults()
        {
            // Removes every row, with no filter.
            DB.Execute("DELETE FROM LevelDefaults");
        }

        public List<DefaultLevelColour> GetAllDefaultLevelColoursAsList()
        {
            // Sorted by Level, lowest first.
            return DB.Query<DefaultLevelColour>("SELECT * FROM DefaultLevelColours ORDER BY Level");
        }

        public IQueryable<DefaultLevelColour> GetDefaultLevelColourByLevel(int level)
        {
            return DB.Query<DefaultLevelColour>("SELECT * FROM DefaultLevelColours WHERE Level = @level", new { level }).AsQueryable();
        }

        public IQueryable<CompetencyCatalogue> GetCompetencyCatalogueByCategory(Guid categoryId)
        {
            return GetCompetencyCatalogueByCategoryAsList(categoryId).AsQueryable();
        }

        public List<CompetencyCatalogue> GetCompetencyCatalogueByCategoryAsList(Guid categoryId)
        {
            // Matched on CatalogueId, which holds the category's Id, not on the catalogue row's
            // own Id.
            return DB.Query<CompetencyCatalogue>("SELECT * FROM CompetencyCatalogues WHERE CatalogueId = @categoryId", new { categoryId });
        }

        public void SaveCompetencyCatalogue(CompetencyCatalogue catalogue)
        {
            DB.Insert(catalogue);
        }

        public void DeleteCompetencyCatalogue(CompetencyCatalogue catalogue)
        {
            DB.Delete(catalogue);
        }

        public List<FrameworkStyle> GetAllFrameworkStylesAsList()
        {
            return DB.Query<FrameworkStyle>("SELECT * FROM FrameworkStyles");
        }

        public void SaveFrameworkStyle(FrameworkStyle style)
        {
            DB.Insert(style);
        }

        public void UpdateFrameworkStyle(FrameworkStyle style)
        {
            DB.Update(style);
        }

        #endregion
    }

    /// <summary>The same data access under the name the older CompetencyContent uses.</summary>
    public class FrameworkManagerContext : FrameworkManagerDao
    {
    }
}

/*
 * Clones a competency and its subtree into another framework. The three Save overloads take the
 * source competency in different forms: a loaded entity, a list of per-level rows, or an id to
 * load. Each writes a new Competency under a chosen parent and one assessment criterion per level.
 * It then copies the source's evidence items and an optional target, and recurses over the
 * source's children so each child attaches to the new copy. The entity and id overloads hand
 * children to SaveCompetency, which repeats those steps, while the row overload recurses into
 * itself. ParentEvidence walks up a competency's ancestors and copies the nearest evidence onto a
 * new competency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.FrameworkManager.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.JobRoles;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.Versioning.Dao;
using SYNEMEX.PDL.Versioning.Domain;
using log4net;

namespace FrameworkManager.CompContent
{
    /// <summary>
    /// Copies competencies, with their level texts, evidence items, targets and child competencies,
    /// into a target framework. Every public entry point is static and opens its own context,
    /// logger and dao at its start, so no other call or request shares them.
    /// </summary>
    public class CompetencyContent
    {
        protected FrameworkManagerDao Db;

        protected ILog Logger;
        /// <summary>
        /// A new evidence context for each use, so no two calls or requests share one.
        /// </summary>
        private static EvidenceManagerContext _em { get { return new EvidenceManagerContext(); } }

        protected static FrameworkManagerDao DbStatic;

        /// <summary>
        /// The initializer's context is replaced by the constructor's argument whenever the
        /// constructor runs.
        /// </summary>
        protected SYNEMEX.Database.DAO.SYNEMEXContext Context = new SYNEMEX.Database.DAO.SYNEMEXContext();
        /// <summary>
        /// These static fields are overwritten by each constructor call, so they hold the arguments
        /// of the last instance built.
        /// </summary>
        protected static SYNEMEX.Database.DAO.SYNEMEXContext ContextStatic;
        protected static ILog LoggerStatic;

        /// <summary>
        /// Sets both the instance fields and the static ones. The static entry points do not read
        /// the static ones: each opens its own.
        /// </summary>
        public CompetencyContent(SYNEMEX.Database.DAO.SYNEMEXContext context, ILog logger, FrameworkManagerDao db)
        {
            Context = context;
            Logger = logger;
            Db = db;

            DbStatic = db;
            ContextStatic = context;
            LoggerStatic = logger;
        }

        /// <summary>
        /// Copies an already loaded competency (compId holds the entity, not an id) into the
        /// framework whose id string is id. The copy goes under parentId or, when that is empty,
        /// under the last competency whose ParentId equals that framework id. Returns the new
        /// competency's Id as a string.
        /// </summary>
        public static string Save(SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency compId, string id, string parentId, SYNEMEX.Database.DAO.Components.FrameworkManager.Models.FrameworkTemplate fw, IEnumerable<SYNEMEX.Database.DAO.Components.FrameworkManager.Models.FrameworkTemplate> CurrentFramework)
        {
            // opening new DB connections
            var context = new SYNEMEX.Database.DAO.SYNEMEXContext();
            var logger = LogManager.GetLogger(typeof(CompetencyContent));
            var dao = new FrameworkManagerDao(context, logger);


            // f is the target framework id and c the target parent id, both strings parsed by new
            // Guid; a malformed string throws FormatException.
            var f = id;
            var c = parentId;
            Guid parent = default(Guid);
            var framework = fw;

            var comp = compId;
            // The template rows are loaded once here when the caller passes none, then handed down
            // the recursion, so every child resolves level texts and targets against the same set.
            if (CurrentFramework == null)
                CurrentFramework = dao.GetAllFrameworkTemplateObject(framework.Id.GetValueOrDefault());
            if (string.IsNullOrEmpty(parentId))
            {

                // for level tag i need to select
                var rootCompetencies = dao.GetCompetenciesByParentId(new Guid(f));
                // Only the last competency in the result survives the loop, so with roots A then B
                // the copy is parented under B; with an empty result parent stays Guid.Empty.
                foreach (var compet in rootCompetencies)
                {

                    parent = (Guid)compet.Id;
                }
            }
            else
            {
                parent = new Guid(c);
            }

            // Removing scores as they are not handled in the new framework
            // Saving competency parent

            var comp1 = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency()
            {
                Name = comp.Name,
                Description = comp.Description,
                Framework = new Guid(f),
                Category = comp.Category,
                ParentId = parent,
                RelationshipId = comp.RelationshipId ?? comp.Id,
                Url = comp.Url,
                AssessmentId = comp.AssessmentId,
                CompType = comp.CompType
            };

            // Persists the copy. Its RelationshipId, set above, is the source's RelationshipId or,
            // when that is null, the source Id, so a copy of a copy points at the same competency
            // as its source does.
            var saved = dao.SaveCompetency(comp1);

            // saving competency parent assesment criteria
            int l = framework.MinLevel ?? 0;
            // The level range comes from the template and defaults to 0..4, so with neither bound
            // set the loop runs five times for levels 0 to 4. A MinLevel above MaxLevel writes no
            // criteria.
            int m = framework.MaxLevel ?? 4;

            for (int i = l; i <= m; i++)
            {
                string compc = "";
                // Category selects the FrameworkContent lookup for the level text: LevelText when
                // it is set, SameLevelText when it is null.
                if (comp.Category != null)
                {
                    compc = FrameworkContent.LevelText(framework.Id.ToString(), i, comp.Id.ToString(), "No", CurrentFramework);
                }
                else
                {
                    compc = FrameworkContent.SameLevelText(framework.Id.ToString(), i, comp.Id.ToString(), "No", CurrentFramework);
                }
                if (string.IsNullOrEmpty(compc))
                {
                    // Falls back to the stored default for this level. When several defaults come
                    // back the last one's Text wins, and an empty last Text leaves compc empty so
                    // the level is skipped.
                    var tt = dao.GetFrameworkDefaultByLevel(i);

                    foreach (var d in tt)
                    {
                        compc = d.Text;
                    }

                }
                if (!string.IsNullOrEmpty(compc))
                {
                    // Criteria are written only when the save gave the copy an Id; a level with no
                    // text from any source gets no row.
                    if (saved.Id != null)
                    {
                        var assesCrt = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.AssessmentCriteria();

                        assesCrt.CompetencyId = (Guid)saved.Id;
                        assesCrt.Level = i;
                        // Every occurrence of the literal |||overide is removed before the text is
                        // stored.
                        assesCrt.Text = compc.Replace("|||overide", "");
                        assesCrt.Updated = DateTime.UtcNow;
                        assesCrt.AssessmentTemplateId = null;

                        dao.SaveAssessmentCriteria(assesCrt);
                    }
                }
            }

            // 2014-08-04 Adding Functionality that will copy all the evidence items from the parent
            List<EvidenceItem> Evidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId((Guid)comp.Id, comp.Framework, true).ToList();
            // Evidence is read for the source competency in its own framework, and each item is
            // re-created with the copy's Id and the target framework; only type, Active and
            // Mandatory carry over. Each access to _em builds a new context, so the read and each
            // save run on separate contexts.
            foreach (EvidenceItem item in Evidence)
            {
                EvidenceItem ei = new EvidenceItem()
                {
                    PrimaryObjectId = (Guid)saved.Id,
                    SecondaryObjectId = new Guid(f),
                    EvidenceType = item.EvidenceType,
                    Active = item.Active,
                    Mandatory = item.Mandatory,
                    Updated = DateTime.UtcNow
                };
                _em.SaveEvidenceItem(ei);
            }


            // 2014-09-11 Save Crit Target if specified
            string target = FrameworkContent.Target(comp.Id.ToString(), CurrentFramework);

            // Target yields a string or null. Null means no target row, while a non-numeric string
            // makes Convert.ToInt32 throw FormatException.
            if (target != null)
            {
                var comptb = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.TargetCriteria()
                {
                    CompetencyId = (Guid)saved.Id,
                    Target = Convert.ToInt32(target),
                    ObjectId = new Guid(f),
                    Updated = DateTime.UtcNow
                };
                dao.SaveTargetCriteria(comptb);

            }



            // save child if any

            var children = dao.GetCompetenciesByParentId(comp.Id.Value).ToList();
            // Children are read from storage under the source Id, and each is copied by
            // SaveCompetency with comp1 as parent, so the subtree keeps its shape under the new
            // copy.
            foreach (var d in children)
            {
                SaveCompetency(d, id, comp1, fw, CurrentFramework);
            }

            // Returns comp1.Id, not saved.Id; a null Id gives an empty string from Nullable
            // ToString.
            return comp1.Id.ToString();
        }

        /// <summary>
        /// Copies a competency described by the rows in frw, one row per competency and level, into
        /// the framework frwId. compId picks the source rows and parentId the new parent, where
        /// empty means the last competency whose ParentId is frwId. Level texts, the parent chain
        /// and the target all come from frw; only defaults, the root lookup and evidence touch
        /// storage.
        /// </summary>
        public static string Save(string compId, string frwId, string parentId, List<FrameworkManager.Models.FrameworkCompetencies> frw)
        {
            // opening new DB connections
            var context = new SYNEMEX.Database.DAO.SYNEMEXContext();
            var logger = LogManager.GetLogger(typeof(CompetencyContent));
            var dao = new FrameworkManagerDao(context, logger);

            // The source framework comes from the first row, so frw must be non-empty (First
            // throws otherwise), and the evidence copy below uses this one framework for every
            // competency in frw.
            Guid framework = frw.First().Framework;

            // The first row with this id supplies name, bounds and target; if compId has no row,
            // compet is null and the reads below throw NullReferenceException.
            var compet = frw.FirstOrDefault(a => a.Id == new Guid(compId));
            // Removing scores as they are not handled in the new framework
            // Saving competency parent

            var comp1 = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency()
            {
                Name = compet.Name,
                Description = compet.Description,
                Framework = new Guid(frwId),
                Category = compet.Category,
                ParentId = string.IsNullOrEmpty(parentId) ? dao.GetCompetenciesByParentId(new Guid(frwId)).Last().Id : new Guid(parentId),
                RelationshipId = compet.RelationshipId ?? compet.Id,
                Url = compet.Url,
                AssessmentId = compet.AssessmentId,
                CompType = compet.CompType
            };

            // When parentId is empty, the Last() call above throws InvalidOperationException if no
            // competency has frwId as its ParentId.
            var saved = dao.SaveCompetency(comp1);

            // saving competency parent assesment criteria
            int l = compet.MinLevel;
            // The bounds come from the competency's row, not the template, and are non-nullable,
            // so no 0..4 default applies here.
            int m = compet.MaxLevel;

            for (int i = l; i <= m; i++)
            {
                string compc = "";
                // The level text falls through four sources in order: the competency's own row for
                // level i, its parent's row, its grandparent's row, then the stored default.
                // Example: if only the grandparent has text at level 2, the first two lookups give
                // null or empty and the grandparent's text is used.
                var curCompetency = frw.FirstOrDefault(a => a.Id == new Guid(compId) && a.Level.HasValue && a.Level.Value == i);

                if (curCompetency != null)
                    compc = curCompetency.LevelText;


                if (string.IsNullOrEmpty(compc))
                {
                    var parentRow = frw.FirstOrDefault(a => a.Id == compet.ParentId && a.Level.HasValue && a.Level.Value == i);
                    if (parentRow != null)
                    {
                        compc = parentRow.LevelText;
                    }

                }

                // Reached when the parent has no row for this level or its row's text is empty.
                // The parent row is looked up again because the grandparent's id is only known
                // from it; with no parent row for level i the grandparent is not tried.
                if (string.IsNullOrEmpty(compc))
                {
                    var parentRow = frw.FirstOrDefault(a => a.Id == compet.ParentId && a.Level.HasValue && a.Level.Value == i);
					if (parentRow != null)
					{
						// parentRow is the parent's row for level i. Its ParentId leads to the
						// grandparent.
						var grandparentRow = frw.FirstOrDefault(a => a.Id == parentRow.ParentId && a.Level.HasValue && a.Level.Value == i);
						if (grandparentRow != null)
						{
							compc = grandparentRow.LevelText;
						}
					}

                }

                // Same last-one-wins default as in the other overloads.
                if (string.IsNullOrEmpty(compc))
                {
                    var de = dao.GetFrameworkDefaultByLevel(i);

                    foreach (var d in de)
                    {
                        compc = d.Text;
                    }
                }

                if (!string.IsNullOrEmpty(compc))
                {
                    if (saved.Id != null)
                    {
                        var assesCrt = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.AssessmentCriteria();

                        assesCrt.CompetencyId = (Guid)saved.Id;
                        assesCrt.Level = i;
                        assesCrt.Text = compc.Replace("|||overide", "");
                        assesCrt.Updated = DateTime.UtcNow;
                        assesCrt.AssessmentTemplateId = null;

                        dao.SaveAssessmentCriteria(assesCrt);
                    }
                }
            }

            // 2014-08-04 Adding Functionality that will copy all the evidence items from the parent


            List<EvidenceItem> Evidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(compet.Id, framework, true).ToList();
            // Evidence is read under the source id and the framework taken from the first row of
            // frw.
            foreach (EvidenceItem item in Evidence)
            {
                EvidenceItem ei = new EvidenceItem()
                {
                    PrimaryObjectId = (Guid)saved.Id,
                    SecondaryObjectId = new Guid(frwId),
                    EvidenceType = item.EvidenceType,
                    Active = item.Active,
                    Mandatory = item.Mandatory,
                    Updated = DateTime.UtcNow
                };
                _em.SaveEvidenceItem(ei);
            }

            // 2014-09-11 Save Crit Target if specified
            var target = compet.Target;

            // Target is an int here, so zero or a negative value writes no target row.
            if (target > 0)
            {
                var comptb = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.TargetCriteria()
                {
                    CompetencyId = (Guid)saved.Id,
                    Target = target,
                    ObjectId = new Guid(frwId),
                    Updated = DateTime.UtcNow
                };
                dao.SaveTargetCriteria(comptb);
            }

            // Rows repeat once per level, so child ids are made distinct to copy each child only
            // once. Each recursive call re-enters this overload with comp1's Id as parent,
            // building the subtree from frw alone.
            var childIds1 = frw.Where(a => a.ParentId == compet.Id)
                              .Select(a => a.Id)
                              .Distinct();

            foreach (var id in childIds1)
            {
                Save(id.ToString(), frwId, comp1.Id.ToString(), frw);
            }

            return comp1.Id.ToString();
        }

        /// <summary>
        /// Follows the same steps as the entity overload, but loads the source by compId. id is the
        /// target framework and parentId the id of the target parent, which is loaded so its Id can
        /// be copied.
        /// </summary>
        public static string Save(string compId, string id, string parentId, SYNEMEX.Database.DAO.Components.FrameworkManager.Models.FrameworkTemplate fw, IEnumerable<SYNEMEX.Database.DAO.Components.FrameworkManager.Models.FrameworkTemplate> CurrentFramework)
        {
            // opening new DB connections
            var context = new SYNEMEX.Database.DAO.SYNEMEXContext();
            var logger = LogManager.GetLogger(typeof(CompetencyContent));
            var dao = new FrameworkManagerDao(context, logger);


            var f = compId;
            var c = id;
            var cd = parentId;
            var parent = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency();
            var framework = fw;

            // f, c and cd alias compId, id and parentId; the source competency is fetched from
            // storage by f.
            var comp = dao.GetCompetencyById(new Guid(f));
            if (CurrentFramework == null)
                CurrentFramework = dao.GetAllFrameworkTemplateObject(framework.Id.GetValueOrDefault());
            if (string.IsNullOrEmpty(parentId))
            {

                // for level tag i need to select
                var rootCompetencies = dao.GetCompetenciesByParentId(new Guid(c));

                // As in the entity overload, the last root wins; with none, parent stays the
                // Competency constructed above and ParentId takes that object's Id.
                foreach (var compet in rootCompetencies)
                {
                    parent = compet;
                }
            }
            else
            {
                parent = dao.GetCompetencyById(new Guid(cd));
            }

            // Removing scores as they are not handled in the new framework
            // Saving competency parent

            var comp1 = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency()
            {
                Name = comp.Name,
                Description = comp.Description,
                Framework = new Guid(c),
                Category = comp.Category,
                ParentId = parent.Id,
                RelationshipId = comp.RelationshipId ?? comp.Id,
                Url = comp.Url,
                AssessmentId = comp.AssessmentId,
                CompType = comp.CompType
            };

            var saved = dao.SaveCompetency(comp1);

            // saving competency parent assesment criteria
            int l = framework.MinLevel ?? 0;
            int m = framework.MaxLevel ?? 4;

            // The same template bounds and 0..4 defaults as in the entity overload.
            for (int i = l; i <= m; i++)
            {
                string compc = "";
                if (comp.Category != null)
                {
                    compc = FrameworkContent.LevelText(framework.Id.ToString(), i, comp.Id.ToString(), "No", CurrentFramework);
                }
                else
                {
                    compc = FrameworkContent.SameLevelText(framework.Id.ToString(), i, comp.Id.ToString(), "No", CurrentFramework);
                }
                if (string.IsNullOrEmpty(compc))
                {
                    var tt = dao.GetFrameworkDefaultByLevel(i);

                    foreach (var d in tt)
                    {
                        compc = d.Text;
                    }

                }
                if (!string.IsNullOrEmpty(compc))
                {
                    if (saved.Id != null)
                    {
                        var assesCrt = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.AssessmentCriteria();

                        assesCrt.CompetencyId = (Guid)saved.Id;
                        assesCrt.Level = i;
                        assesCrt.Text = compc.Replace("|||overide", "");
                        assesCrt.Updated = DateTime.UtcNow;
                        assesCrt.AssessmentTemplateId = null;

                        dao.SaveAssessmentCriteria(assesCrt);
                    }
                }
            }

            // 2014-08-04 Adding Functionality that will copy all the evidence items from the parent
            List<EvidenceItem> Evidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId((Guid)comp.Id, comp.Framework, true).ToList();
            // The evidence copy reads under comp.Framework, the framework the source belongs to,
            // and writes under the target framework c.
            foreach (EvidenceItem item in Evidence)
            {
                EvidenceItem ei = new EvidenceItem()
                {
                    PrimaryObjectId = (Guid)saved.Id,
                    SecondaryObjectId = new Guid(c),
                    EvidenceType = item.EvidenceType,
                    Active = item.Active,
                    Mandatory = item.Mandatory,
                    Updated = DateTime.UtcNow
                };
                _em.SaveEvidenceItem(ei);
            }

            // 2014-09-11 Save Crit Target if specified
            var target = FrameworkContent.Target(comp.Id.ToString(), CurrentFramework);

            if (target != null)
            {
                var comptb = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.TargetCriteria()
                {
                    CompetencyId = (Guid)saved.Id,
                    Target = Convert.ToInt32(target),
                    ObjectId = new Guid(c),
                    Updated = DateTime.UtcNow
                };
                dao.SaveTargetCriteria(comptb);

            }

            // save child if any

            var children = dao.GetCompetenciesByParentId(comp.Id.Value).ToList();
            foreach (var d in children)
            {
                // Children go to SaveCompetency with id as their framework, so the whole subtree
                // lands in the same target framework.
                SaveCompetency(d, id, comp1, fw, CurrentFramework);
            }

            return comp1.Id.ToString();
        }

        /// <summary>
        /// Recursive worker for the entity and id overloads: copies one competency under parent,
        /// then calls itself for each stored child with the new copy as parent. fw supplies the
        /// level bounds and template id for text lookups, while frwId is where copies land. It
        /// returns nothing, so callers learn only their own root's id.
        /// </summary>
        public static void SaveCompetency(SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency compId, string frwId, SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency parent, SYNEMEX.Database.DAO.Components.FrameworkManager.Models.FrameworkTemplate fw, IEnumerable<SYNEMEX.Database.DAO.Components.FrameworkManager.Models.FrameworkTemplate> currentFramework)
        {
            // opening new DB connections
            var context = new SYNEMEX.Database.DAO.SYNEMEXContext();
            var logger = LogManager.GetLogger(typeof(CompetencyContent));
            // Every call, recursive ones included, opens its own context and dao, one per
            // competency copied.
            var dao = new FrameworkManagerDao(context, logger);


            var framework = fw;



            // Removing scores as they are not handled in the new framework
            // Saving competency parent
            var comp1 = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency()
            {
                Name = compId.Name,
                Description = compId.Description,
                Framework = new Guid(frwId),
                Category = compId.Category,
                ParentId = parent.Id,
                RelationshipId = compId.RelationshipId ?? compId.Id,
                Url = compId.Url,
                AssessmentId = compId.AssessmentId,
                CompType = compId.CompType
            };

            // ParentId is parent.Id, so the copy hangs under the comp1 the caller just created.
            var saved = dao.SaveCompetency(comp1);


            // saving competency parent assesment criteria
            int l = framework.MinLevel ?? 0;
            // The template bounds default to 0..4, giving five criteria rows when every level has
            // text.
            int m = framework.MaxLevel ?? 4;

            for (int i = l; i <= m; i++)
            {
                string compc = "";
                if (compId.Category != null)
                {
                    compc = FrameworkContent.LevelText(framework.Id.ToString(), i, compId.Id.ToString(), "No", currentFramework);
                }
                else
                {
                    compc = FrameworkContent.SameLevelText(framework.Id.ToString(), i, compId.Id.ToString(), "No", currentFramework);
                }
                // Falls back to the stored default; the last returned Text wins.
                if (string.IsNullOrEmpty(compc))
                {
                    var tt = dao.GetFrameworkDefaultByLevel(i);

                    foreach (var tt1 in tt)
                    {
                        compc = tt1.Text;
                    }

                }
                if (!string.IsNullOrEmpty(compc))
                {
                    if (saved.Id != null)
                    {
                        var assesCrt = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.AssessmentCriteria();

                        assesCrt.CompetencyId = (Guid)saved.Id;
                        assesCrt.Level = i;
                        assesCrt.Text = compc.Replace("|||overide", "");
                        assesCrt.Updated = DateTime.UtcNow;
                        assesCrt.AssessmentTemplateId = null;

                        dao.SaveAssessmentCriteria(assesCrt);
                    }
                }
            }

            // 2014-08-04 Adding Functionality that will copy all the evidence items from the parent
            List<EvidenceItem> Evidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId((Guid)compId.Id, compId.Framework, true).ToList();
            // Evidence is read for the source in its own framework and re-saved against the copy
            // and frwId.
            foreach (EvidenceItem item in Evidence)
            {
                EvidenceItem ei = new EvidenceItem()
                {
                    PrimaryObjectId = (Guid)saved.Id,
                    SecondaryObjectId = new Guid(frwId),
                    EvidenceType = item.EvidenceType,
                    Active = item.Active,
                    Mandatory = item.Mandatory,
                    Updated = DateTime.UtcNow
                };
                _em.SaveEvidenceItem(ei);
            }



            // 2014-09-11 Save Crit Target if specified

            var target = FrameworkContent.Target(compId.Id.ToString(), currentFramework);

            // Null writes no target; a non-numeric string makes Convert.ToInt32 throw
            // FormatException.
            if (target != null)
            {
                var comptb = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.TargetCriteria()
                {
                    CompetencyId = (Guid)saved.Id,
                    Target = Convert.ToInt32(target),
                    ObjectId = new Guid(frwId),
                    Updated = DateTime.UtcNow
                };
                dao.SaveTargetCriteria(comptb);
            }


            // save child if any

            var children = dao.GetCompetenciesByParentId(compId.Id.Value).ToList();
            // Recursion stops at competencies with no stored children.
            foreach (var d1 in children)
            {
                SaveCompetency(d1, frwId, comp1, fw, currentFramework);
            }
        }

        /// <summary>
        /// This function checks whether the parent competency will also have associated evidence. If not, it continues up the heirarchy.
        /// If an associated evidence item is found. The evidence item is copied, with the new framework Id into the Evidence Item Table
        /// and the function breaks out and returns true.
        /// </summary>
        /// <param name="comptency">Parent Competency Id</param>
        /// <param name="curComp">New Competency Id</param>
        /// <param name="framework">Original framework Id</param>
        /// <param name="newFramework">New Framework Id</param>
        /// <returns></returns>
        public static bool ParentEvidence(Guid comptency, Guid curComp, Guid framework, Guid newFramework)
        {
            // 2014-07-25 Check that parent has evidence and if not, then go up a level. If it does, copy the evidence and exit the loop.
            // This allows for the new competency to link directly to evidence that was used in connection with another competency.


            // opening new DB connections
            var context = new SYNEMEX.Database.DAO.SYNEMEXContext();
            var logger = LogManager.GetLogger(typeof(CompetencyContent));
            var dao = new FrameworkManagerDao(context, logger);

            // rtn stays false when the competency is not found, has a null Id, or has no evidence
            // and no ParentId; otherwise it takes the result of the call one level up.
            bool rtn = false;

            var parentCompetency = dao.GetCompetencyById(comptency);

            if (parentCompetency != null)
            {
                if (parentCompetency.Id != null)
                {
                    List<EvidenceItem> Evidence
                        = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId((Guid)parentCompetency.Id, framework, true).ToList();
                    // Stops at the nearest level that has evidence, so ancestors above it are not
                    // read. Example: if the starting competency has none and its parent has two,
                    // two items are saved and the grandparent is never looked at.
                    if (Evidence.Count > 0)
                    {
                        // copy evidence to new Id
                        foreach (EvidenceItem item in Evidence.ToList())
                        {
                            EvidenceItem ei = new EvidenceItem()
                            {
                                PrimaryObjectId = curComp,
                                SecondaryObjectId = newFramework,
                                EvidenceType = item.EvidenceType,
                                Active = item.Active,
                                Mandatory = item.Mandatory,
                                Updated = DateTime.UtcNow
                            };
                            // Each save goes through a fresh context from _em.
                            _em.SaveEvidenceItem(ei);
                        }

                        return true;
                    }
                    else
                    {
                        if (parentCompetency.ParentId != null)
                        {
                            // The same source framework is searched at every level, and the copies
                            // always go to curComp in newFramework.
                            rtn = ParentEvidence((Guid)(parentCompetency.ParentId), curComp, framework, newFramework);
                        }
                    }
                }
            }

            return rtn;
        }

    }
}

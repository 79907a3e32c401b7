/*
 * Deletes a competency together with its assessment criteria, its evidence items and its direct
 * child competencies, and caches a framework's template objects in session state. DeleteCompetency
 * removes dependents through Db and the evidence context before removing the competency itself.
 * CurrentFramework and CurrentFrameworkAsList share the session key "Fw" plus the framework Guid,
 * so whichever runs first fills the cache and both read it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using System.Data.Entity.Validation;
using EntityFramework.Extensions;
using System.Web.Security;
using System.Web.Caching;
using PagedList;
using log4net;


namespace FrameworkManager.Controllers.Manager
{
    [Authorize]
    [ValidateInput(false)]
    public partial class CompetencyController : BaseController
    {
        /// <summary>
        /// Evidence items are handled through this separate context, not through Db.
        /// </summary>
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();



        public CompetencyController()
        {

        }

        public CompetencyController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db) : base(context, logger, db) { }


        #region Deletion

        /// <summary>
        /// deletes all items associated with the competency
        /// </summary>
        /// <param name="comp">the competency to delete</param>
        [NonAction]
        public void DeleteCompetency(Competency comp)
        {
            var acs = Db.GetAssessmentCriteriaByCompetencyAsList(comp);
            foreach (var ac in acs)
            {
                Db.DeleteAssessmentCriteria(ac);
            }

            // Requires comp.Id to have a value; a null Id makes Value throw before any evidence is
            // removed.
            var ei = _em.GetAllEvidenceItemsByPrimaryObjectId(comp.Id.Value, true).ToList();
            if (ei.Count > 0)
            {
                foreach (var e in ei)
                {
                    _em.DeleteEvidenceItem(e);
                }
            }

            // And delete all competencies with this as Parent 
            var comps = Db.GetCompetenciesByParentIdAsList(comp.Id.Value);
            foreach (var c in comps)
            {
                Db.DeleteCompetency(c);
                // Removes the child's evidence items in one batch through the
                // EntityFramework.Extensions Delete on the query, instead of loading and deleting
                // each item.
                _em.GetAllEvidenceItemsByPrimaryObjectId(c.Id.Value, true).Delete();
                CheckDeleteChild(c);
            }

            // The parent competency is deleted last, after its criteria, evidence and children.
            Db.DeleteCompetency(comp);
        }
        #endregion

        [NonAction]
        public IQueryable<FrameworkTemplate> CurrentFramework(Guid framework)
        {
            // The first call for a framework loads from Db; later calls in the same session reuse
            // the stored object.
            if (Session["Fw" + framework] == null)
            {
                var data = Db.GetAllFrameworkTemplateObject(framework);
                Session["Fw" + framework] = data;
                return (data);
            }
            else
            {
                return (Session["Fw" + framework] as IQueryable<FrameworkTemplate>);
            }
        }

        [NonAction]
        public List<FrameworkTemplate> CurrentFrameworkAsList(Guid framework)
        {
            if (Session["Fw" + framework] == null)
            {
                var data = Db.GetAllFrameworkTemplateObjectAsList(framework);
                // Stored as an IQueryable, as CurrentFramework and the other controllers read it
                // under the same key.
                Session["Fw" + framework] = data.AsQueryable();
                return (data);
            }
            else
            {
                // Each call enumerates the cached query again and returns a new list.
                return (Session["Fw" + framework] as IQueryable<FrameworkTemplate>).ToList();
            }
        }
    }
}

/*
 * Serves as the shared base for framework controllers, holding the data context, logger and
 * framework DAO that derived actions use. It resolves the current user from the request profile,
 * and that user's organisation. It decides framework access by organisation match, admin role or
 * organisation ancestry. It also loads a framework's competencies with a raw SQL join into a flat
 * list. The access check chains GetUser, GetOrganisation, IsInRole and the recursive
 * OrganisationIsAParent, so it must run inside an HTTP request with a profile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Mvc;
using FrameworkManager.Models;
using log4net;
using SYNEMEX.Data;
using SYNEMEX.Database.DAO;
using static SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using FrameworkCompetencies = FrameworkManager.Models.FrameworkCompetencies;

namespace FrameworkManager.Controllers
{
    public class BaseController : Controller
    {
        protected FrameworkManagerDao Db;
        protected SYNEMEXContext Context;
        protected ILog Logger;

        /// <summary>
        /// Builds its own context and logger, then hands both to the DAO, so all three share one
        /// context.
        /// </summary>
        public BaseController()
        {
            Context = new SYNEMEXContext();
            Logger = LogManager.GetLogger(typeof(BaseController));
            Db = new FrameworkManagerDao(Context, Logger);
        }

        /// <summary>
        /// Each null argument gets its own default. A supplied db is kept even when its context or
        /// logger differ from the resolved Context and Logger.
        /// </summary>
        public BaseController(SYNEMEXContext context, log4net.ILog logger, FrameworkManagerDao db)
        {
            Context = context ?? new SYNEMEXContext();
            Logger = logger ?? LogManager.GetLogger(typeof(BaseController));
            Db = db ?? new FrameworkManagerDao(Context, Logger);
        }

        /// <summary>
        /// The framework access check of the framework select page: admins, and users of the framework's
        /// organisation or of a parent of it.
        /// </summary>
        protected bool HasAccess(SYNEMEX.Database.DAO.Components.FrameworkManager.Models.FrameworkTemplate framework)
        {
            var user = GetUser();
            var organisation = GetOrganisation(user);
            // Conditions short-circuit left to right. A matching organisation avoids the two role
            // lookups, and the role checks avoid the recursive ancestry walk. The ancestry call
            // passes the user's organisation as the parent, so access reaches frameworks owned by
            // any descendant of it.
            return framework.Organisation == organisation.Id || IsInRole(user.UserName, "BR_SystemAdmin") || IsInRole(user.UserName, "SystemAdmin")
                || OrganisationIsAParent(organisation.Id.GetValueOrDefault(), framework.Organisation);
        }

        protected Organisation GetOrganisation(User user)
        {
            return Organisation.GetFirstOrganisationForUser(user.Id.GetValueOrDefault());
        }

        public User GetUser()
        {
            // Reads the name from the request profile, so this only works while an HttpContext
            // with a profile exists.
            var username = HttpContext.Profile.UserName;

            return SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
        }


        public List<FrameworkCompetencies> PopulateFramework(Guid frOld)
        {

            List<FrameworkCompetencies> competencies = new List<FrameworkCompetencies>();

            SqlCommand cmd = new SqlCommand();

            // The two LEFT OUTER JOINs yield one row per target and criterion pair. A competency
            // with one target and three assessment criteria therefore appears three times, once
            // per Level. A competency with none of either still appears once, with nulls in those
            // columns.
            cmd.CommandText =
            "SELECT        Competencies.Id, Competencies.Name, Competencies.Description, Competencies.Category, Competencies.Framework, Competencies.ParentId, AssessmentCriterias.Level, AssessmentCriterias.Text, \r\n                         Competencies.RelationshipId, Competencies.AssessmentId, \r\n\t\t\t\t\t\t Competencies.Url, Competencies.CompType, FrameworkTemplates.MinLevel, FrameworkTemplates.MaxLevel, TargetCriterias.Target\r\nFROM            Competencies INNER JOIN\r\n                         FrameworkTemplates ON Competencies.Framework = FrameworkTemplates.Id LEFT OUTER JOIN\r\n                         TargetCriterias ON Competencies.Id = TargetCriterias.CompetencyId LEFT OUTER JOIN\r\n                         AssessmentCriterias ON Competencies.Id = AssessmentCriterias.CompetencyId\r\nWHERE        (Competencies.Framework = @fwId)\r\n";

            cmd.Parameters.Add("@fwId", SqlDbType.UniqueIdentifier).Value = frOld;

            using (IDataReader reader = DB.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    // The IsDBNull ordinals follow the SELECT order: 3 Category, 6 Level, 8
                    // RelationshipId, 9 AssessmentId, 11 CompType, 12 MinLevel, 13 MaxLevel, 14
                    // Target. Null MinLevel, MaxLevel and Target become 0, 4 and 0. Id and
                    // ParentId have no null check and are parsed directly. Framework is taken from
                    // the argument, not the row.
                    FrameworkCompetencies competency = new FrameworkCompetencies()
                    {
                        Id = new Guid(reader["Id"].ToString()),
                        Name = reader["Name"].ToString(),
                        Description = reader["Description"].ToString(),
                        Category = (reader.IsDBNull(3) ? (Guid?) null : new Guid(reader["Category"].ToString())),
                        Framework = frOld,
                        Level = reader.IsDBNull(6) ? (int?) null : Convert.ToInt32(reader["Level"].ToString()),
                        LevelText = reader["Text"].ToString(),
                        ParentId = new Guid(reader["ParentId"].ToString()),
                        RelationshipId =
                            (reader.IsDBNull(8) ? (Guid?) null : new Guid(reader["RelationshipId"].ToString())),
                        AssessmentId = (reader.IsDBNull(9) ? (int?) null : Convert.ToInt32(reader["AssessmentId"].ToString())),
                        Url = reader["Url"].ToString(),
                        CompType =
                            reader.IsDBNull(11)
                                ? CompetencyType.Unknown
                                : (CompetencyType)Enum.ToObject(typeof(CompetencyType),Convert.ToInt32(reader["CompType"].ToString())),
                        MinLevel =  reader.IsDBNull(12) ? 0 : Convert.ToInt32(reader["MinLevel"].ToString()),
                        MaxLevel = reader.IsDBNull(13) ? 4 : Convert.ToInt32(reader["MaxLevel"].ToString()),
                        Target = reader.IsDBNull(14) ? 0 : Convert.ToInt32(reader["Target"].ToString()),
                    };


                    competencies.Add(competency);
                }
                reader.Close();
            }
            // Runs after the using block has disposed the reader, so the connection is closed only
            // once reading is finished.
            DB.CloseConnection(cmd.Connection);

            return competencies;
        }
        /// <summary>
        /// The is in role.
        /// </summary>
        /// <param name="username">
        /// The username.
        /// </param>
        /// <param name="role">
        /// The role.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool IsInRole(string username, string role)
        {
            var hasRole = false;

            // Compares each role name with ordinal, case-sensitive equality. It scans the whole
            // array even after a match, and returns false when the user has no roles.
            var rolesForUser = Roles.GetRolesForUser(username);

            foreach (var r in rolesForUser)
            {
                if (r == role)
                {
                    hasRole = true;
                }
            }
            return hasRole;
        }

        /// <summary>
        /// The organisation is a parent.
        /// </summary>
        /// <param name="parentId">
        /// The parent id.
        /// </param>
        /// <param name="childId">
        /// The child id.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool OrganisationIsAParent(Guid parentId, Guid childId)
        {
            // Loads both organisations by id, then delegates to the object overload, which treats
            // a missing one as not a parent.
            var parent = Organisation.GetById(parentId);
            var child = Organisation.GetById(childId);

            return this.OrganisationIsAParent(parent, child);
        }

        /// <summary>
        /// The organisation is a parent.
        /// </summary>
        /// <param name="parent">
        /// The parent.
        /// </param>
        /// <param name="child">
        /// The child.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool OrganisationIsAParent(Organisation parent, Organisation child)
        {
            // A null parent or child, including a failed lookup, means no ancestry.
            if (parent == null || child == null)
            {
                return false;
            }

            var immediateParent = child.GetImmediateParent<Organisation>();

            // The loop body always returns, so it acts as an if. The walk climbs one level per
            // recursive call until it hits parent or an organisation without a parent. For
            // example, with parent A and chain C→B→A, the check of C fails at B, then recursing on
            // B finds A.
            while (immediateParent != null)
            {
                if (immediateParent.Id.Equals(parent.Id))
                {
                    return true;
                }

                return this.OrganisationIsAParent(parent, immediateParent);
            }
            return false;
        }
    }
}

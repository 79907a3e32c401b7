/*
 * Copies a framework template in two steps. The GET action loads the source template, builds a
 * pre-filled unsaved copy for the form, and fills ViewBag with status flags, admin flags and an
 * organisation list. The POST action validates the dates, saves a new template at version 1, and
 * records a NonLive versioning entry. It then copies assessment criteria, evidence items and
 * target criteria from the source competencies onto one competency of the new framework. Finally
 * it redirects to the CopyCompetency page with the old and new ids. Any exception in the POST
 * sends the user back to the copy form with Error=true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using log4net;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.Versioning.Dao;
using SYNEMEX.PDL.Versioning.Domain;

namespace FrameworkManager.Controllers.Manager
{
	/// <summary>
	/// Turns off request validation so that posted names, descriptions and meta values containing
	/// markup-like text reach the action instead of being rejected.
	/// </summary>
	[ValidateInput(false)]
    [Authorize]
	public class CopyController : BaseController
	{
		/// <summary>
		/// Each controller instance creates its own evidence and versioning contexts; they are used
		/// only by the POST action.
		/// </summary>
		readonly EvidenceManagerContext _em = new EvidenceManagerContext();
		private readonly VersioningContext Vs = new VersioningContext();

		public CopyController()
		{
		}

		public CopyController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db)
			: base(context, logger, db)
		{
		}

		//
		// GET: /Copy/
		public ActionResult Index(Guid id)
		{
			string username;
			// Every status flag starts false, so the view can always read all four.
			ViewBag.Success = ViewBag.Updated = ViewBag.Error = ViewBag.DateError = false;

			 if (Request.QueryString["Success"] != null)
			 {
				 // Only the exact string "true" sets a flag, because the comparison is
				 // case-sensitive; for example "True" or "1" leaves it false.
				 if (Request.QueryString["Success"] == "true")
					 ViewBag.Success = true;
			 }

			 if (Request.QueryString["updated"] != null)
			 {
				 if (Request.QueryString["updated"] == "true")
					 ViewBag.Updated = true;
			 }

			 if (Request.QueryString["Error"] != null)
			 {
				 if (Request.QueryString["Error"] == "true")
					 ViewBag.Error = true;
			 }

			if (Request.QueryString["DateError"] != null)
			{
				if (Request.QueryString["DateError"] == "true")
					ViewBag.DateError = true;
			}

			username = HttpContext.Profile.UserName;


			#region Permission Check
			var roles = Roles.GetRolesForUser(username);

			var sysAdmin = false;
			var empAdmin = false;
			// Either the plain role name or its BR_ prefixed form grants the same admin flag; a
			// user can hold both flags at once.
			foreach (var role in roles)
			{
				if (role == "SystemAdmin")
					sysAdmin = true;
				if (role == "BR_SystemAdmin")
					sysAdmin = true;
				if (role == "EmployerAdmin")
					empAdmin = true;
                if (role == "BR_EmployerAdmin")
                    empAdmin = true;

			}
			ViewBag.norviliaAdmin = sysAdmin;
			ViewBag.employerAdmin = empAdmin;
			// This is a fresh random id on every request, not the id of the user's organisation.
			ViewBag.Organisation = Guid.NewGuid();
			#endregion

			var itemDictionary = new Dictionary<string, string>();
			var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
			// When the user has an organisation, the dropdown lists it and its children; otherwise
			// it lists every organisation.
			var organisation = GetOrganisation(user);

			if (organisation != null)
			{
				var orgs = organisation.Children;
				if (organisation.Id != null)
				{
					itemDictionary.Add(organisation.Id.ToString(), organisation.Name);
					foreach (var o in orgs)
					{
						// Dictionary.Add throws ArgumentException if the same id appears twice,
						// for example a child that is also the parent.
						itemDictionary.Add(o.Id.ToString(), o.Name);
					}
				}
			}
			else
			{
				var orgs2 = Organisation.GetAll();
				foreach (var o in orgs2)
				{
					itemDictionary.Add(o.Id.ToString(), o.Name);
				}
			}

			ViewBag.Orgs = itemDictionary;



			var model = Db.GetFrameworkTemplateById(id);

			if (model == null)
			{
				// An unknown template id goes back to the main index instead of rendering an empty
				// form.
				return RedirectToAction("Index", "Index");
			}

			var intName = "Copy of " + model.Name;
			// The "Copy of " prefix is 8 characters, so a 70-character name gives 78 characters
			// and exceeds the limit; the copy then keeps the unprefixed name.
			if (intName.Length > 75)
			{
				intName = model.Name;
			}

			// This object is built only to pre-fill the form and is never saved here; the POST
			// action saves the real copy.
			model = new FrameworkTemplate
			{
				Name = intName.Trim(),
				Description = "Copy of " + model.Description.Trim(),
				ExpiryDate = model.ExpiryDate,
				Availability = model.Availability,
				Organisation = model.Organisation,
				Status = FrameworkTemplate.FrameworkStatus.InProgress,
				Master = model.Master,
				MetaLabel1 = model.MetaLabel1,
				MetaLabel2 = model.MetaLabel2,
				MetaLabel3 = model.MetaLabel3,
				MetaLabel4 = model.MetaLabel4,
				MetaLabel5 = model.MetaLabel5,
				MetaValue1 = model.MetaValue1,
				MetaValue2 = model.MetaValue2,
				MetaValue3 = model.MetaValue3,
				MetaValue4 = model.MetaValue4,
				MetaValue5 = model.MetaValue5,
				MinLevel = model.MinLevel,
				MaxLevel = model.MaxLevel,
				OriginalFramework = model.OriginalFramework != null ? model.OriginalFramework.GetValueOrDefault() : model.Id,
				Type = model.Type,
				TypeId = model.TypeId
			};


			// OriginalFramework keeps the source's own original when it has one, so a copy of a
			// copy still points to the first template rather than to its immediate parent.
			return View(model);
		}

		//
		// POST: /Copy/

		[HttpPost]
        [ValidateInput(false)]
		public ActionResult Index(FormCollection collection, Guid id)
		{
			try
			{
				var btn1 = Request.Params["btn1"];
				// Back skips saving entirely; any button value other than Back or Save falls
				// through to the final redirect.
				if (btn1 == "Back")
				{
					return RedirectToAction("Index", "Index", new { Success = "false", Updated = "false", id });
				}

				if (btn1 == "Save")
				{

					#region VALIDATION

					var expDate = collection.Get("ExpiryDate");
					DateTime? expDateCheck = null;

					if (!string.IsNullOrEmpty(expDate))
					{
						// Convert.ToDateTime throws FormatException on unparsable text, which the
						// catch block turns into the Error=true redirect.
						expDateCheck = Convert.ToDateTime(expDate);
					}

					var avail = collection.Get("Availability");
					// A blank availability defaults to the current time and is not checked against
					// the expiry date.
					var availDate = DateTime.Now;
					if (!string.IsNullOrEmpty(avail))
					{
						availDate = Convert.ToDateTime(avail);
					}

					if (!string.IsNullOrEmpty(avail) && !string.IsNullOrEmpty(expDate))
					{
						// With availability 2 March and expiry 1 March, availability is later, so
						// the form is reloaded with DateError=true.
						if (availDate > expDateCheck)
						{
							return RedirectToAction("Index", "Copy", new { Success = "false", Updated = "false", Error = "false", DateError = "true", id });
						}
					}
					#endregion

					#region INTIAL FIELDS validation
					var isMaster = false;
					if (collection.Get("Master") != null)
					{
						isMaster = collection.Get("Master").Contains("true");
					}

					// A missing or malformed Organisation value makes the Guid constructor throw,
					// which ends in the catch block.
					var organisation =
						new Guid(collection.Get("Organisation"));

					var username = HttpContext.Profile.UserName;

					Guid? original = null;
					var originalFramework = collection.Get("OriginalFramework");
					if (!string.IsNullOrEmpty(originalFramework))
					{
						original = new Guid(originalFramework);
					}

					// The source is re-read by the route id because MinLevel, MaxLevel, Type and
					// TypeId are taken from the stored template, not from the posted form.
					var sourceFramework = Db.GetFrameworkTemplateById(id);
					#endregion

					var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);

					if (user.Id != null)
					{
						var model = new FrameworkTemplate
						{
							Created = DateTime.Now,
							Name = collection.Get("Name").Trim(),
							Description = collection.Get("Description").Trim(),
							ExpiryDate = expDateCheck,
							Author = user.Id.Value,
							Master = isMaster,
							Organisation = organisation,
							Status = FrameworkTemplate.FrameworkStatus.InProgress,
							Availability = availDate,
							Updated = DateTime.UtcNow,
							Version = 1,

							MetaLabel1 = collection.Get("MetaLabel1"),
							MetaValue1 = collection.Get("MetaValue1"),
							MetaLabel2 = collection.Get("MetaLabel2"),
							MetaValue2 = collection.Get("MetaValue2"),
							MetaLabel3 = collection.Get("MetaLabel3"),
							MetaValue3 = collection.Get("MetaValue3"),
							MetaLabel4 = collection.Get("MetaLabel4"),
							MetaValue4 = collection.Get("MetaValue4"),
							MetaLabel5 = collection.Get("MetaLabel5"),
							MetaValue5 = collection.Get("MetaValue5"),

							MaxLevel = sourceFramework.MaxLevel,
							MinLevel = sourceFramework.MinLevel,

							OriginalFramework = original,
							Type = sourceFramework.Type,
							TypeId = sourceFramework.TypeId
						};
						// The freshly built model has no names set, so the author's first and last
						// names are always copied from the user here.
						if (string.IsNullOrEmpty(model.FirstName))
						{
							model.FirstName = user.FirstName;
						}

						if (string.IsNullOrEmpty(model.LastName))
						{
							model.LastName = user.LastName;
						}

						var savedFramework = Db.SaveFrameworkTemplate(model);

						if (savedFramework.Id != null)
						{
							// The new template starts its version history at 1 and uses itself as
							// both the object and the source object.
							var vers = new Versioning
							{
								Created = DateTime.Now,
								CreatedBy = user.Id.Value,
								ObjectId = savedFramework.Id.Value,
								SourceObjectId = savedFramework.Id.Value,
								Version = 1,
								Status = Versioning.VersionStatus.NonLive
							};


							Vs.SaveVersion(vers);
						}


						// Copy Competencies
						var competencies = Db.GetCompetenciesByParentIdAsList(id);
						if (model.Id != null)
						{
							var newCompetencies = Db.GetCompetenciesByParentIdAsList(model.Id.Value);
                            // The foreach below leaves newRoot as the last competency found under
                            // the new framework; if there are none, newRoot stays a new
                            // Competency.
                            var newRoot = new Competency();
							if (newCompetencies.Count > 0)
							{
								foreach (var c in newCompetencies)
								{
									newRoot = c;
								}
							}

							if (competencies.Count > 0)
							{
								// Every source competency's criteria, evidence items and targets
								// are attached to the same newRoot rather than to matching copies.
								foreach (var c in competencies)
								{
									var criterias = Db.GetAssessmentCriteriaByCompetencyAsList(c);
									foreach (var assessmentCriteria in criterias)
									{
										// Only this loop checks newRoot.Id; the evidence and
										// target loops below read newRoot.Id.Value directly.
										if (newRoot.Id != null)
										{
											var newCriteria = new AssessmentCriteria
											{
												Level = assessmentCriteria.Level,
												Text = assessmentCriteria.Text,
												Updated = DateTime.UtcNow,
												CompetencyId = newRoot.Id.Value,
												HexColour = assessmentCriteria.HexColour
											};

											Db.SaveAssessmentCriteria(newCriteria);
										}
									}


									// Evidence items are looked up by the source competency and
									// its framework, and each copy is re-pointed at newRoot and
									// the saved framework.
									var evidenceItems = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(c.Id.Value, c.Framework, true).ToList();

									foreach (var evidenceItem in evidenceItems)
									{
										var evi = new EvidenceItem
										{
											PrimaryObjectId = newRoot.Id.Value,
											SecondaryObjectId = savedFramework.Id,
											EvidenceType = evidenceItem.EvidenceType,
											Active = evidenceItem.Active,
											Mandatory = evidenceItem.Mandatory,
											Updated = DateTime.UtcNow
										};

										_em.SaveEvidenceItem(evi);
									}

									var targetCrit = Db.GetTargetCriteriaByCompetencyAndObjectAsList(c, c.Framework);
									foreach (var targetCriteria in targetCrit)
									{
										var newTarg = new TargetCriteria
										{
											CompetencyId = newRoot.Id.Value,
											Target = targetCriteria.Target,
											ObjectId = savedFramework.Id,
											Updated = DateTime.UtcNow
										};
										// Each target keeps its value but is tied to newRoot and
										// to the new framework's id.
										Db.SaveTargetCriteria(newTarg);
									}


								}
							}
						}

						// The flow continues on the CopyCompetency page with both framework ids,
						// so that page can work from the old and new frameworks.
						return RedirectToAction("Index", "CopyCompetency", new { Success = "false", updated = "false", oldFramework = id, newid = savedFramework.Id });
					}
				}
			}
			catch (Exception)
			{
				return RedirectToAction("Index", "Copy", new { Success = "false", Updated = "false", Error = "true", DateError="false", id });
			}

			// This is reached when the button is neither Back nor Save, or when the user has no
			// Id.
			return RedirectToAction("Index", "Index", new { Success = "false", Updated = "false", id });
		}

	}
}

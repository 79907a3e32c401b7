/*
 * An admin-only page edits two kinds of stored defaults: a minimum/maximum level range and a text
 * for each level from 0 to 10. The GET action checks roles, loads the stored range, builds the
 * dropdown data and turns query-string flags into ViewBag banners. The POST action either replaces
 * the range or replaces all level texts, depending on which button was pressed. It then redirects
 * back to the GET action with flags describing the outcome. LevelText returns the stored default
 * text for a single level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;
using log4net;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.FrameworkManager.Dao;

namespace FrameworkManager.Controllers.Manager
{
	[Authorize]
	[ValidateInput(false)]
	public class DefaultFrameworkLevelController : BaseController
	{
		public DefaultFrameworkLevelController() { }

		public DefaultFrameworkLevelController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db) : base(context, logger, db) { }

		//
		// GET: /DefaultFrameworkLevel/

		public ActionResult Index()
		{
			var user = GetUser();

			var login = HttpContext.Profile.UserName;

			// The user counts as an admin if they hold any of the three roles; the later checks
			// run only while the earlier ones fail.
			bool isAdmin = IsInRole(user.UserName, "BR_SystemAdmin");

			if (!isAdmin)
				isAdmin = IsInRole(user.UserName, "SystemAdmin") ||
				          IsInRole(user.UserName, "Sys Administrator");

			if (!isAdmin)
			{
				// Non-admins go to the Index controller rather than this page, with both flags
				// false.
				return RedirectToAction("Index", "Index", new { Success = "false", Invalid = "false" });
			}

			// These values are used when no range is stored. If several rows exist, the loop keeps
			// the last row's values.
			var min = 0;
			var max = 4;

			var currentLevels = Db.GetAllLevelDefaultsAsList();

			foreach (var levelDefault in currentLevels)
			{
				min = levelDefault.MinLevel;
				max = levelDefault.MaxLevel;
			}

			ViewBag.Min = min;
			ViewBag.Max = max;

			ViewBag.Success = false;
			ViewBag.Saved = false;
			ViewBag.Invalid = false;

			// The options 0 to 10 map each level to itself and do not depend on the stored range.
			var levels = new Dictionary<int, int>();

			for (int i = 0; i <= 10; i++)
			{				
				levels.Add(i, i);
			}

			var levelsSingle = new List<string>();
			// The range is inclusive at both ends, so min 1 and max 3 give "1", "2", "3".
			for (int i = min; i <= max; i++)
			{
				levelsSingle.Add(i.ToString(CultureInfo.InvariantCulture));
			}

			ViewBag.Levels = levels;
			ViewBag.LevelSingle = levelsSingle.ToArray();

			// Each flag becomes true only for the exact value "true"; a missing or other value
			// leaves it false. The POST action's redirects set these flags.
			var saved = Request.QueryString["Success"];
			if (!string.IsNullOrEmpty(saved))
			{
				if (saved == "true")
				{
					ViewBag.Success = true;
				}
			}

			var update = Request.QueryString["Saved"];
			if (!string.IsNullOrEmpty(update))
			{
				if (update == "true")
				{
					ViewBag.Saved = true;
				}
			}

			var invalid = Request.QueryString["Invalid"];
			if (!string.IsNullOrEmpty(invalid))
			{
				if (invalid == "true")
				{
					ViewBag.Invalid = true;
				}
			}

			return View();
		}

		//
		// POST: /DefaultFrameworkLevel/
		[ValidateInput(false)]		
		[ValidateAntiForgeryToken]
		[HttpPost]
		public ActionResult Index(FormCollection collection)
		{
			var user = GetUser();
			// The role check is repeated here so a direct POST from a non-admin changes nothing.
			if (!IsInRole(user.UserName, "BR_SystemAdmin") && !IsInRole(user.UserName, "SystemAdmin") && !IsInRole(user.UserName, "Sys Administrator"))
			{
				return RedirectToAction("Index", "Index", new { Success = "false", Invalid = "false" });
			}
			// The value of the pressed submit button chooses the action. Any other value falls
			// through to a plain redirect without saving.
			var btn = Request.Params["btn1"];
			if (btn == "Update level criteria")
			{
				// Convert.ToInt32 turns a missing field into 0 and throws on non-numeric text.
				var minLevel = Convert.ToInt32(collection.Get("ddMinLevel"));
				var maxLevel = Convert.ToInt32(collection.Get("ddMaxLevel"));
				// An equal or inverted range is rejected before anything is deleted. For example,
				// min 3 and max 3 redirect with Invalid=true and keep the old range.
				if (maxLevel <= minLevel)
				{
					return RedirectToAction("Index", "DefaultFrameworkLevel", new { Success = "false", Invalid = "true", Saved = "false" });
				}
				// Deleting before saving leaves a single range row for the GET action to read.
				Db.DeleteAllLevelDefaults();
				var model = new LevelDefault
				{
					MinLevel = minLevel,
					MaxLevel = maxLevel
				};
				Db.SaveLevelDefault(model);
				return RedirectToAction("Index", "DefaultFrameworkLevel", new { Success = "true", Invalid = "false", Saved = "false" });
			}
			if (btn == "Save Text")
			{
				// All texts are cleared first, so a level submitted empty ends up with no stored
				// text instead of keeping its old one.
				Db.DeleteAllFrameworkDefaults();
				var level0 = collection.Get("level0");
				if (!string.IsNullOrEmpty(level0))
				{
					var model = new FrameworkDefault
					{
						Level = 0,
						Text = level0
					};
					Db.SaveFrameworkDefault(model);
				}
				var level1 = collection.Get("level1");
				if (!string.IsNullOrEmpty(level1))
				{
					var model = new FrameworkDefault
					{
						Level = 1,
						Text = level1
					};
					Db.SaveFrameworkDefault(model);
				}
				var level2 = collection.Get("level2");
				if (!string.IsNullOrEmpty(level2))
				{
					var model = new FrameworkDefault
					{
						Level = 2,
						Text = level2
					};
					Db.SaveFrameworkDefault(model);
				}
				var level3 = collection.Get("level3");
				if (!string.IsNullOrEmpty(level3))
				{
					var model = new FrameworkDefault
					{
						Level = 3,
						Text = level3
					};
					Db.SaveFrameworkDefault(model);
				}
				var level4 = collection.Get("level4");
				if (!string.IsNullOrEmpty(level4))
				{
					var model = new FrameworkDefault
					{
						Level = 4,
						Text = level4
					};
					Db.SaveFrameworkDefault(model);
				}
				var level5 = collection.Get("level5");
				if (!string.IsNullOrEmpty(level5))
				{
					var model = new FrameworkDefault
					{
						Level = 5,
						Text = level5
					};
					Db.SaveFrameworkDefault(model);
				}
				var level6 = collection.Get("level6");
				if (!string.IsNullOrEmpty(level6))
				{
					var model = new FrameworkDefault
					{
						Level = 6,
						Text = level6
					};
					Db.SaveFrameworkDefault(model);
				}
				var level7 = collection.Get("level7");
				if (!string.IsNullOrEmpty(level7))
				{
					var model = new FrameworkDefault
					{
						Level = 7,
						Text = level7
					};
					Db.SaveFrameworkDefault(model);
				}
				var level8 = collection.Get("level8");
				if (!string.IsNullOrEmpty(level8))
				{
					var model = new FrameworkDefault
					{
						Level = 8,
						Text = level8
					};
					Db.SaveFrameworkDefault(model);
				}
				var level9 = collection.Get("level9");
				if (!string.IsNullOrEmpty(level9))
				{
					var model = new FrameworkDefault
					{
						Level = 9,
						Text = level9
					};
					Db.SaveFrameworkDefault(model);
				}
				var level10 = collection.Get("level10");
				if (!string.IsNullOrEmpty(level10))
				{
					var model = new FrameworkDefault
					{
						Level = 10,
						Text = level10
					};
					Db.SaveFrameworkDefault(model);
				}
				return RedirectToAction("Index", "DefaultFrameworkLevel", new { Success = "false", Invalid = "false", Saved = "true" });
			}
			return RedirectToAction("Index", "DefaultFrameworkLevel", new { Success = "false", Invalid = "false" });
		}

		[HttpPost]
		public string LevelText(string frameworkId, int level)
		{
			// Returns the first matching row's text, or an empty string when the level has none.
			var currentFrameworkLevel = Db.GetFrameworkDefaultByLevelAsList(level);
			foreach (var fm in currentFrameworkLevel)
			{
				return fm.Text;
			}
			return "";
		}
	}
}

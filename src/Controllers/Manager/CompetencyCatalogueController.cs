/*
 * Manages the colour and name of each category under the configured system category, and the
 * framework's font style. The GET Index fills the view with the categories, the level range, a
 * colour per level and flags read from the query string. The POST Index replaces each category's
 * colour, renames categories, sets the font size on existing style rows, then redirects back with
 * Success=true. SubmitStyle and the two font getters work on the same style rows. GetColour is
 * static and reads DbStatic, which only holds a value once some instance of this controller has
 * been constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.FrameworkManager.Dao;
using log4net;
using System.Configuration;
using SYNEMEX.Database.DAO;
using SYNEMEX.PDL.Users.Domain;

namespace FrameworkManager.Controllers.Manager {
    [Authorize]
    [ValidateInput(false)]
    public class CompetencyCatalogueController : BaseController {
        /// <summary>
        /// Shared by every instance and overwritten by each constructor, so the static GetColour
        /// uses whichever Db the most recently built controller supplied; until then it is null.
        /// </summary>
        protected static FrameworkManagerDao DbStatic;

        public CompetencyCatalogueController() {
            DbStatic = Db;
        }

        public CompetencyCatalogueController(SYNEMEXContext context, ILog logger,FrameworkManagerDao db) : base(context, logger, db) {
            DbStatic = db;
        }

        public ActionResult Index() {
            ViewBag.Success = false;
            ViewBag.Updated = false;
            ViewBag.Error = false;

            var user = GetUser();
            // The loop does not stop early; admin ends true if the user holds either of the two
            // role names.
            string[] roles = Roles.GetRolesForUser(user.UserName);
            var admin = false;
            foreach (var role in roles) {
                if (role == "SystemAdmin") {
                    admin = true;
                }
                if (role == "BR_SystemAdmin") {
                    admin = true;
                }
            }

            //Get the availble catagories for the catagory drop down menu
            var sc = "BRAVAFEN";
            if (ConfigurationManager.AppSettings["SystemCategory"] == "NORVILIA") {
                sc = "NORVILIA";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO") {
                sc = "IRO";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "TeamCapability") {
                sc = "TeamCapability";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IPM")
            {
                sc = "IPM";
            }
            
            //bing new catagories to drop down
            var syscat = SystemCategory.GetByName(sc);
            var categories = Category.GetByParentCategory(syscat);
            // Keyed by category name, so two categories with the same name make ToDictionary
            // throw; a category with no Id gets "" as its value, because a null Nullable<Guid>
            // prints as empty.
            var cats = categories.ToDictionary(cat => cat.Name, cat => cat.Id.ToString());
            ViewBag.Category = cats;

            // These defaults apply only when no level-default rows exist; with several rows, the
            // last row's MinLevel and MaxLevel win.
            var levelInt = 0;
            var levelIntMax = 4;

            var colours = new Dictionary<int, string>();

            //Get the default Level of this framework.  This matches all other level declarations for all 
            //systems that use this as their database
            var levels = Db.GetAllLevelDefaults();
            foreach (var level in levels) {
                levelInt = level.MinLevel;
                levelIntMax = level.MaxLevel;
            }

            ViewBag.Min = levelInt;
            ViewBag.Max = levelIntMax;

            // The range is inclusive: min 1 and max 5 give five keys, 1 to 5, and a level with no
            // stored colour maps to "".
            for (int i = levelInt; i <= levelIntMax; i++) {
                var col = "";

                var levelColour = Db.GetDefaultLevelColourByLevel(i).FirstOrDefault();
                if (levelColour != null) {
                    col = levelColour.HexColour;
                }

                colours.Add(i, col);
            }

            ViewBag.LevelColours = colours;

            //Set up the succesful message
            var success = Request.QueryString["Success"];
            // Only the exact lower-case value "true" sets a flag; "True" or "1" leave it false.
            if (!string.IsNullOrEmpty(success)) {
                if (success == "true") {
                    ViewBag.Success = true;
                }
            }

            //Set up the updated message
            var updated = Request.QueryString["updated"];
            if (!string.IsNullOrEmpty(updated)) {
                if (updated == "true") {
                    ViewBag.Updated = true;
                }
            }

            //Set up the error message
            var error = Request.QueryString["Error"];
            if (!string.IsNullOrEmpty(error)) {
                if (error == "true") {
                    ViewBag.Error = true;
                }
            }


            return View();
        }

        //Generic method used in other controllers to recuperate a colour by category
        public static string GetColour(Guid categoryId) {
            // Returns the HexColour of the first catalogue row for the category, or "" when it has
            // none.
            var items = DbStatic.GetCompetencyCatalogueByCategory(categoryId).ToList();
            foreach (var item in items) {
                return item.HexColour;
            }

            return "";
        }

        [System.Web.Mvc.HttpPost]
        public string GetDefaultFont() {
            // Uses the first style row only, and returns "" when no style row exists;
            // GetDefaultFontSize below follows the same rule for FontSize.
            var items = Db.GetAllFrameworkStylesAsList();
            foreach (var item in items) {
                return item.FontFamily;
            }

            return "";
        }

        [System.Web.Mvc.HttpPost]
        public string GetDefaultFontSize() {
            var items = Db.GetAllFrameworkStylesAsList();
            foreach (var item in items) {
                return item.FontSize;
            }

            return "";
        }

        [System.Web.Mvc.HttpPost]
        public string SubmitStyle(string styleText) {
            var txt = "";
            // Turns a font name into a CSS font-family fallback list; any name not listed leaves
            // txt as "", and that empty value is still written below.
            switch (styleText) {
                case "Arial":
                    txt = "Arial,Arial,Helvetica,sans-serif";
                    break;
                case "Arial Black":
                    txt = "Arial Black, Gadget, sans-serif";
                    break;
                case "Comic Sans MS":
                    txt = "Comic Sans MS,Comic Sans MS,cursive";
                    break;
                case "Courier New":
                    txt = "Courier New,Courier New,Courier,monospace";
                    break;
                case "Georgia":
                    txt = "Georgia,Georgia,serif";
                    break;
                case "Impact":
                    txt = "Impact,Charcoal,sans-serif";
                    break;
                case "Lucida Console":
                    txt = "Lucida Console,Monaco,monospace";
                    break;
                case "Lucida Sans Unicode":
                    txt = "Lucida Sans Unicode,Lucida Grande,sans-serif";
                    break;
                case "Palatino Linotype":
                    txt = "Palatino Linotype,Book Antiqua,Palatino,serif";
                    break;
                case "Tahoma":
                    txt = "Tahoma,Geneva,sans-serif";
                    break;
                case "Times New Roman":
                    txt = "Times New Roman,Times,serif";
                    break;
                case "Trebuchet MS":
                    txt = "Trebuchet MS,Helvetica,sans-serif";
                    break;
                case "Verdana":
                    txt = "Verdana,Geneva,sans-serif";
                    break;
                case "Gill Sans":
                    txt = "Gill Sans,Geneva,sans-serif";
                    break;
            }
            var exists = false;
            //Update the existing framework styles, or create one if none exists
            var styles = Db.GetAllFrameworkStylesAsList();
            // Every existing style row gets the new family. A row is created, with a 12px size,
            // only when none exist.
            foreach (var fs in styles) {
                exists = true;
                fs.FontFamily = txt;
                Db.UpdateFrameworkStyle(fs);
            }

            if (!exists) {
                var fs = new FrameworkStyle {
                    FontFamily = txt,
                    FontSize = "12px"
                };
                Db.SaveFrameworkStyle(fs);
            }

            // The result is "true" whatever font name was sent.
            return "true";
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult Index(FormCollection collection) {
            //Get the availble catagories for the catagory drop down menu
            var sc = "BRAVAFEN";
            // This mapping must stay the same as in the GET Index, so the form fields posted back
            // match the categories handled here.
            if (ConfigurationManager.AppSettings["SystemCategory"] == "NORVILIA") {
                sc = "NORVILIA";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO") {
                sc = "IRO";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "TeamCapability") {
                sc = "TeamCapability";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IPM")
            {
                sc = "IPM";
            }

            var syscat = SystemCategory.GetByName(sc);
            var categories = Category.GetByParentCategory(syscat);

            foreach (var cat in categories) {
                //Update or save the colour definition
                var hexColour = collection["colour-" + cat.Id];

                if (!string.IsNullOrEmpty(hexColour)) {
                    if (cat.Id != null) {
                        // All existing catalogue rows for the category are deleted before one new
                        // row is saved, so this path replaces the colour rather than adding a
                        // second one that GetColour might pick first.
                        var colours = Db.GetCompetencyCatalogueByCategoryAsList((Guid)cat.Id);
                        foreach (var c in colours) {
                            Db.DeleteCompetencyCatalogue(c);
                        }

                        var newColour = new CompetencyCatalogue {
                            CatalogueId = (Guid)cat.Id,
                            HexColour = hexColour
                        };
                        Db.SaveCompetencyCatalogue(newColour);
                    }
                }

                //Update the colour names
                var catName = collection["name-" + cat.Id];
                // Only a missing field is skipped; a field posted empty renames the category to
                // "".
                if(catName != null) {
                    if (cat.Id != null) {
                        // The category is loaded again by Id and saved through that copy, not
                        // through the one being enumerated.
                        var ca = Category.GetById((Guid)cat.Id);
                        ca.Name = catName;
                        ca.Save();
                    }
                }
            }

            // The value is written as-is, even null when the field is absent. Unlike SubmitStyle,
            // no style row is created here when none exist.
            var fontSize = collection["FontSize"];

            var items = Db.GetAllFrameworkStylesAsList();
            foreach (var item in items) {
                item.FontSize = fontSize;
                Db.UpdateFrameworkStyle(item);
            }

            // The Success=true query value becomes ViewBag.Success in the GET Index.
            return RedirectToAction("Index", "CompetencyCatalogue", new {Success = "true"});
        }
    }
}

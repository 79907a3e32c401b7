/*
 * Adds an HtmlHelper extension method that renders an anchor tag whose href comes from MVC routing
 * and whose link text is not HTML-encoded.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace FrameworkManager.HtmlHelpers
{
    public static class HtmlHelpers
    {

        public static IHtmlString NoEncodeActionLink(this HtmlHelper htmlHelper, string linkText, string controller,
            string action, object routeValues, object htmlAttributes)
        {
            var urlHelper = new UrlHelper(htmlHelper.ViewContext.RequestContext);
            var tagBuilder = new TagBuilder("a");
            // linkText goes into InnerHtml without encoding, so any markup in it renders as HTML.
            tagBuilder.InnerHtml = linkText;
            tagBuilder.Attributes["href"] = urlHelper.Action(action, controller, routeValues);
            // MergeAttributes keeps existing attributes by default, so an href in htmlAttributes
            // is ignored because href is set first.
            tagBuilder.MergeAttributes(new System.Web.Routing.RouteValueDictionary(htmlAttributes));
            return MvcHtmlString.Create(tagBuilder.ToString());
        }
    }
}

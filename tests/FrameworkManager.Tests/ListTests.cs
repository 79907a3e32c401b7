/*
 * Checks the framework list through HTTP clients that share the App fixture: admin finds a saved
 * framework, a search that doesn't match leaves it out, matching ignores case, a NULL description
 * doesn't break a search, and anonymous requests go to login.
 */
using Xunit;

namespace FrameworkManager.Tests
{
    [Collection("App")]
    public class ListTests
    {
        private readonly App _app;

        public ListTests(App app)
        {
            _app = app;
        }

        [Fact]
        public void AdminFindsSavedFrameworkAndSearchLeavesItOut()
        {
            App.SaveFramework("Bridge inspection");
            using (var admin = new Client(_app, "admin"))
            {
                Assert.Contains("Bridge inspection", admin.Get("/Index/Index?sortOrder=Date_desc"));
                Assert.DoesNotContain("Bridge inspection", admin.Get("/Index/Index?searchString=tunnel"));
                // An upper-case search still matches, so comparison ignores case.
                Assert.Contains("Bridge inspection", admin.Get("/Index/Index?searchString=BRIDGE"));
            }
        }

        [Fact]
        public void SearchGoesPastFrameworkWithoutDescription()
        {
            var fw = App.SaveFramework("Culvert survey");
            // Clearing the description gives the search a NULL to pass over; the page must still
            // render its heading.
            _app.Scalar("UPDATE FrameworkTemplates SET Description = NULL WHERE Id = @id", fw.Id);
            using (var admin = new Client(_app, "admin"))
            {
                var page = admin.Get("/Index/Index?searchString=Viaduct");
                Assert.Contains("<h1>Frameworks</h1>", page);
                Assert.DoesNotContain("Culvert survey", page);
            }
        }

        [Fact]
        public void AnonymousRequestGoesToSignIn()
        {
            using (var anonymous = new Client(_app))
            {
                anonymous.Get("/");
                Assert.StartsWith("/Account/Login", anonymous.LastUrl);
            }
        }
    }
}
